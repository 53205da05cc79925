/*
 * Checks the dialogue configuration: the characters and voices it loads, that character and
 * export-root edits survive a save and reload, and how export paths are built from a root folder
 * and a language subfolder. xUnit makes a new instance of the class for each fact, so each test
 * gets its own TestProject, and changes made in one test never reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LORVIVIO.Model.Dialogue.Config;
using Xunit;

namespace DialogueStar.Tests
{
    public class ConfigurationTests
    {
        private readonly TestProject m_project = new TestProject();

        [Fact]
        public void LoadsCharactersVoicesAndTheSfxCharacter()
        {
            DialogueConfigurations configurations = m_project.Configurations;

            // Assert.Equal on sequences checks order, so the characters must come back in this
            // order, with SFX last.
            Assert.Equal(new[] { "Narrator", "Player", "Shopkeeper", "SFX" }, configurations.Characters.Select(pair => pair.Value));
            // Every character must have a voice entry, and the voice keys must come in the same
            // order as the character keys.
            Assert.Equal(configurations.Characters.Select(pair => pair.Key), configurations.CharacterVoices.Select(pair => pair.Key));
            Assert.Equal(TestProject.Sfx, configurations.SfxIdentifier);
            Assert.True(configurations.DoesCharacterExist("Shopkeeper"));
            // Lookup by name is case-sensitive, so the lower-case name is not found.
            Assert.False(configurations.DoesCharacterExist("shopkeeper"));
        }

        [Fact]
        public void EditedCharactersSaveAndLoadBackEqual()
        {
            DialogueConfigurations configurations = m_project.Configurations;
            configurations.AddCharacter("Pirate");
            Guid pirate = configurations.Characters.Single(pair => pair.Value == "Pirate").Key;
            configurations.CharacterVoices[pirate] = "Deep";
            // The expected order below shows that the renamed character keeps its place at the
            // front, the removed Player drops out, and the added Pirate goes to the end.
            configurations.RenameCharacter(TestProject.Narrator, "Teller");
            configurations.RemoveCharacter(TestProject.Player);
            configurations.SetExportRootPath("Text");

            configurations.SaveConfigurations(m_project.ConfigPath);
            DialogueConfigurations loaded = new DialogueConfigurations(m_project.ConfigPath, m_project.GameView);

            Assert.Equal(new[] { "Teller", "Shopkeeper", "SFX", "Pirate" }, loaded.Characters.Select(pair => pair.Value));
            // The whole map is compared, so GUIDs must survive the save and reload as well as
            // names.
            Assert.Equal(configurations.Characters, loaded.Characters);
            Assert.Equal(configurations.CharacterVoices, loaded.CharacterVoices);
            Assert.Equal("Deep", loaded.CharacterVoices[pirate]);
            Assert.Equal(configurations.RootExportPath, loaded.RootExportPath);
        }

        [Fact]
        public void ExportPathsLieInTheLanguageFolderOfTheRoot()
        {
            DialogueConfigurations configurations = m_project.Configurations;
            // With the fixture's settings, the root resolves to assets/Export under the project
            // folder.
            Assert.Equal(m_project.PathOf(Path.Combine("assets", "Export")), configurations.GetExportRootPath());

            Dictionary<ExportPath, string> paths = configurations.GetExportPaths(DialogueLanguage.American);

            // Each ExportPath value must have exactly one entry. Sorting the keys keeps the check
            // independent of dictionary order.
            Assert.Equal(Enum.GetValues(typeof(ExportPath)).Cast<ExportPath>(), paths.Keys.OrderBy(key => key));
            // Ten distinct paths mean that no two export kinds share a file.
            Assert.Equal(10, paths.Values.Distinct().Count());
            // Each path must sit directly in the language folder, root/American.
            Assert.All(paths.Values, path => Assert.Equal(m_project.PathOf(Path.Combine("assets", "Export", "American")), Path.GetDirectoryName(path)));
            Assert.True(Directory.Exists(m_project.PathOf(Path.Combine("assets", "Export", "American"))));
        }

        [Fact]
        public void ANewExportRootMovesEveryPath()
        {
            DialogueConfigurations configurations = m_project.Configurations;
            string root = m_project.PathOf("NewExport");
            // These paths are taken before the root changes, so one file name can be compared
            // after the move.
            Dictionary<ExportPath, string> before = configurations.GetExportPaths(DialogueLanguage.American);

            Dictionary<ExportPath, string> picked = configurations.GetExportPaths(root, DialogueLanguage.American);
            configurations.SetExportRootPath(root);

            // A new root keeps each file name and only changes the folder: root/American/same
            // name. Paths asked for with an explicit root must equal those the stored root gives
            // once it is set.
            Assert.Equal(Path.Combine(root, "American", Path.GetFileName(before[ExportPath.NetMocapExport])), picked[ExportPath.NetMocapExport]);
            Assert.Equal(picked, configurations.GetExportPaths(DialogueLanguage.American));
            Assert.Equal(root, configurations.RootExportPath);
        }
    }
}
