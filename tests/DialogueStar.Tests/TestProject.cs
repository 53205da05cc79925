/*
 * Builds a throwaway project on disk for tests. It creates a unique temporary folder, copies the
 * dialogue configuration into it, writes a minimal project file, loads the tools configuration
 * through an environment variable that points at that file, and builds dialogue configurations
 * from both. CreateMission fills a mission through AddConversation, saves it inside the folder and
 * returns it in a saved, unmodified state.
 */
using System;
using System.IO;

using LORVIVIO.Base.Configuration;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Config;

namespace DialogueStar.Tests
{
    /// <summary>
    /// A project in a new temporary folder, started as the program starts: the tools configuration
    /// from a project file, the shipped dialogue configuration in its assets.
    /// </summary>
    public class TestProject
    {
        /// <summary>
        /// Setting the process-wide environment variable and reading the configuration happen under
        /// this lock, so constructors running in parallel cannot pick up another instance's project
        /// file.
        /// </summary>
        private static readonly object s_lock = new object();

        /// <summary>
        /// Fixed identifiers stay the same on every run, so tests can compare character ids
        /// directly.
        /// </summary>
        public static readonly Guid Narrator = Guid.Parse("6f1c2a4e-3b7d-4c1a-9e2f-1a2b3c4d5e01");
        public static readonly Guid Player = Guid.Parse("6f1c2a4e-3b7d-4c1a-9e2f-1a2b3c4d5e02");
        public static readonly Guid Sfx = Guid.Parse("6f1c2a4e-3b7d-4c1a-9e2f-1a2b3c4d5e04");

        public TestProject()
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets its own
            // folder name.
            Folder = Path.Combine(Path.GetTempPath(), "dstar_" + Guid.NewGuid().ToString("N"));
            string configFolder = Path.Combine(Folder, "assets", "Dialogue", "Config");
            Directory.CreateDirectory(configFolder);
            ConfigPath = Path.Combine(configFolder, "Configurations.xml");
            // The configuration is copied from the test output folder; File.Copy throws if it is
            // missing there or already exists at the target.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Configurations.xml"), ConfigPath);
            string projectFile = Path.Combine(Folder, "project.xml");
            File.WriteAllText(projectFile, "<Config toolsBin=\"bin\"><Project root=\".\"><Branch name=\"dev\" assets=\"assets\" script=\"script\" /></Project></Config>");
            lock (s_lock)
            {
                Environment.SetEnvironmentVariable(ConfigFactory.EnvironmentVariable, projectFile);
                GameView = ConfigFactory.CreateConfig();
            }
            // This runs after the lock and uses the configuration read inside it.
            Configurations = new DialogueConfigurations(ConfigPath, GameView);
        }

        public string Folder { get; private set; }

        public string ConfigPath { get; private set; }

        public IConfig GameView { get; private set; }

        public DialogueConfigurations Configurations { get; private set; }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// A saved mission: one conversation "GREET" with two lines, one "SHOP" with one.
        /// </summary>
        public MissionDialogue CreateMission(string fileName = "mission.dstar")
        {
            MissionDialogue mission = new MissionDialogue("Mission1", "Harbour", Configurations);
            mission.MissionId = "HB1";
            mission.MissionSubtitleId = "HB1AU";
            Conversation greet = AddConversation(mission, "GREET", "HB1_AAAA", "Hello.", "Welcome.");
            greet.ModelName = "SAILOR";
            AddConversation(mission, "SHOP", "HB1_AAAB", "Buy something.");
            mission.Filename = PathOf(fileName);
            mission.SaveMissionDialogue();
            // Clearing the flag after saving lets tests detect only the changes they make
            // themselves.
            mission.DirtyManager.Dirty = false;
            return mission;
        }

        public Conversation AddConversation(MissionDialogue mission, string root, string filename, params string[] texts)
        {
            Conversation conversation = mission.AddNewConversation(-1);
            conversation.Root = root;
            // Each text becomes one line spoken by Narrator with speaker "0" and listener "1", and
            // all lines share one filename; no texts gives an empty conversation.
            foreach (string text in texts)
            {
                Line line = conversation.AddNewLine(-1);
                line.Character = new System.Collections.Generic.KeyValuePair<Guid, string>(Narrator, "Narrator");
                line.Dialogue = text;
                line.Filename = filename;
                line.Speaker = "0";
                line.Listener = "1";
            }
            return conversation;
        }
    }
}
