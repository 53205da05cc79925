/*
 * Checks the text that mission export writes: the dialogue, mocap and subtitle streams, the flags
 * for missing parts, the subtitle id, translation and placeholder files, root extraction checked
 * against script literals, and per-voice exports. StringWriter captures a stream so its whole text
 * can be compared, and TextWriter.Null throws away the streams a test does not check. Expected
 * text is built with Lines, which ends every line with the platform newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Export;
using LORVIVIO.Platform;
using Xunit;

namespace DialogueStar.Tests
{
    public class ExportTests
    {
        private readonly TestProject m_project = new TestProject();

        /// <summary>
        /// Joins the lines and adds a final newline, so Lines("a") is "a" followed by
        /// Environment.NewLine.
        /// </summary>
        private static string Lines(params string[] lines)
        {
            return String.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        [Fact]
        public void ExportWritesDialogueFilesAndMocapEntries()
        {
            MissionDialogue mission = m_project.CreateMission();
            StringWriter dialogue = new StringWriter();
            StringWriter mocap = new StringWriter();
            StringWriter subtitle = new StringWriter();
            bool missingSpeakerOrListener = false, missingRoot = false, missingLines = false;

            // The model table maps SAILOR to 3. In the expected mocap text, GREET's lines get 3
            // and SHOP's line gets -1.
            bool missingCharacter = mission.Export(dialogue, mocap, subtitle, new Dictionary<string, int> { { "SAILOR", 3 } },
                ref missingSpeakerOrListener, ref missingRoot, ref missingLines, Hardware.NextGen);

            Assert.False(missingCharacter || missingSpeakerOrListener || missingRoot || missingLines);
            // Each line is written as a [key:subtitle id] header, its text and a blank line, all
            // after a {mission name} header.
            Assert.Equal(Lines("{Harbour}", "[HB1_AAAA_01:HB1AU]", "Hello.", "", "[HB1_AAAA_01:HB1AU]", "Welcome.", "",
                "[HB1_AAAB_01:HB1AU]", "Buy something.", ""), dialogue.ToString());
            // Subtitles list each conversation by root, with its line keys joined by semicolons.
            Assert.Equal(Lines("{Harbour}", "[GREET:HB1AU]", "HB1_AAAA_01,0,1;HB1_AAAA_01,0,1", "", "[SHOP:HB1AU]", "HB1_AAAB_01,0,1", ""), subtitle.ToString());
            Assert.Equal(Lines("{Harbour}", "[HB1_AAAA_01:HB1AU]", "3", "", "[HB1_AAAA_01:HB1AU]", "3", "", "[HB1_AAAB_01:HB1AU]", "-1", ""), mocap.ToString());
        }

        [Fact]
        public void ExportReportsEachMissingPart()
        {
            MissionDialogue mission = m_project.CreateMission();
            // A root that is only a space must count as missing.
            mission.Conversations[1].Root = " ";
            Line line = mission.Conversations[1].Lines[0];
            line.Listener = String.Empty;
            line.Dialogue = String.Empty;
            // These faults on SHOP and its line each set one flag: no listener, no text, an
            // unknown character and a blank root.
            line.Character = new KeyValuePair<Guid, string>(Guid.NewGuid(), "Ghost");
            bool missingSpeakerOrListener = false, missingRoot = false, missingLines = false;

            // The flags come back through ref parameters and the return value, and each starts
            // false.
            bool missingCharacter = mission.Export(TextWriter.Null, TextWriter.Null, TextWriter.Null, new Dictionary<string, int>(),
                ref missingSpeakerOrListener, ref missingRoot, ref missingLines, Hardware.NextGen);

            Assert.True(missingCharacter);
            Assert.True(missingSpeakerOrListener);
            Assert.True(missingRoot);
            Assert.True(missingLines);
        }

        [Fact]
        public void LastGenWritesNoMocapEntries()
        {
            MissionDialogue mission = m_project.CreateMission();
            StringWriter mocap = new StringWriter();
            bool missingSpeakerOrListener = false, missingRoot = false, missingLines = false;

            mission.Export(TextWriter.Null, mocap, TextWriter.Null, new Dictionary<string, int>(),
                ref missingSpeakerOrListener, ref missingRoot, ref missingLines, Hardware.LastGen);

            // Last-gen export writes only the mission header to the mocap stream.
            Assert.Equal(Lines("{Harbour}"), mocap.ToString());
        }

        [Fact]
        public void ExportSubtitleIdWritesTheGroup()
        {
            StringWriter writer = new StringWriter();
            m_project.CreateMission().ExportSubtitleID(writer);
            Assert.Equal(Lines("HB1AU"), writer.ToString());
        }

        [Fact]
        public void TranslationExportWritesEachKeyOnce()
        {
            MissionDialogue mission = m_project.CreateMission();
            // With GREET random, its keys become _01 and _02, so both of its lines are exported.
            mission.Conversations[0].Random = true;
            StringWriter writer = new StringWriter();
            Dictionary<string, int> keys = new Dictionary<string, int>();

            mission.ExportForTranslation(false, writer, keys);
            // The second call writes nothing, because the shared keys dictionary already holds
            // every key. Each key therefore appears once.
            mission.ExportForTranslation(false, writer, keys);

            Assert.Equal(Lines("[HB1_AAAA_01]", "Hello.", "", "[HB1_AAAA_02]", "Welcome.", "", "[HB1_AAAB_01]", "Buy something.", ""), writer.ToString());
        }

        [Fact]
        public void PlaceholderExportUsesTheKeyAsText()
        {
            MissionDialogue mission = m_project.CreateMission();
            StringWriter writer = new StringWriter();

            // With placeholders, each text is its own key. GREET is not random here, so its two
            // lines share HB1_AAAA_01 and only one entry is written.
            mission.ExportForTranslation(true, writer, new Dictionary<string, int>());

            Assert.Equal(Lines("[HB1_AAAA_01]", "HB1_AAAA_01", "", "[HB1_AAAB_01]", "HB1_AAAB_01", ""), writer.ToString());
        }

        [Fact]
        public void UnusedConversationsAreKeysNoScriptUses()
        {
            m_project.CreateMission();
            string keysFile = m_project.PathOf("keys.txt");
            string literals = m_project.PathOf("literals.txt");
            // The literals name SHOP and OTHER, so only GREET is reported unused. OTHER has no
            // conversation and is not reported.
            File.WriteAllLines(literals, new[] { "SHOP", "OTHER" });

            // The extractor writes the roots it finds under the project folder to keysFile, one
            // per line.
            new KeyExtractor(keysFile, m_project.Folder).Run();
            List<string> unused = new List<string>();
            CompareFiles compare = new CompareFiles();
            compare.KeyNotFound += (sender, e) => unused.Add(e.ConversationKey);
            compare.Compare(keysFile, literals);

            Assert.Equal(new[] { "GREET", "SHOP" }, File.ReadAllLines(keysFile));
            Assert.Equal(new[] { "GREET" }, unused);
        }

        [Fact]
        public void VoicesExportWritesTheLinesOfEachVoice()
        {
            MissionDialogue harbour = m_project.CreateMission();
            harbour.Conversations[0].Voice = "Deep";
            // This second mission has its own id. SHOP is set to Deep and GREET to High, while
            // harbour's GREET is Deep.
            MissionDialogue market = m_project.CreateMission("market.dstar");
            market.MissionId = "MK1";
            market.Conversations[1].Voice = "Deep";
            // SHOP's filename is set by hand, so its key reads MK1_AAAA_01.
            market.Conversations[1].Lines[0].Filename = "MK1_AAAA";
            market.Conversations[0].Voice = "High";

            // Voices come back in sorted order, each with the missions that use it, in the order
            // given.
            SortedDictionary<string, System.Collections.ObjectModel.Collection<MissionDialogue>> voices = VoiceExporter.GetVoices(new[] { harbour, market });
            StringWriter writer = new StringWriter();
            VoiceExporter.ExportVoice("Deep", voices["Deep"], writer);

            Assert.Equal(new[] { "Deep", "High" }, voices.Keys);
            Assert.Equal(new[] { harbour, market }, voices["Deep"]);
            // Only the lines of conversations voiced Deep are written, mission by mission.
            Assert.Equal(Lines("[HB1_AAAA_01]", "Hello.", "", "[MK1_AAAA_01]", "Buy something.", ""), writer.ToString());
        }
    }
}
