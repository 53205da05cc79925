/*
 * Exercises the mission dialogue model: making a new dialogue, saving and reopening files,
 * autosave copies, dirty tracking, undo and redo through UndoManagerObject, filename generation,
 * validation and reconnecting characters. Most tests start from the mission that
 * TestProject.CreateMission returns. Going by the assertions, it holds GREET with "Hello." and
 * "Welcome." under HB1_AAAA, and SHOP with "Buy something." under HB1_AAAB, with mission id HB1
 * and subtitle id HB1AU. Each test registers with the undo manager the mission, conversations or
 * lines whose changes it undoes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.UndoManager;
using Xunit;

namespace DialogueStar.Tests
{
    public class DialogueTests
    {
        private readonly TestProject m_project = new TestProject();

        /// <summary>
        /// As the controller makes a new dialogue: one conversation with one line, clean.
        /// </summary>
        [Fact]
        public void NewDialogueStartsCleanWithOneConversationAndLine()
        {
            MissionDialogue mission = new MissionDialogue("Dialogue1", "Dialogue1", m_project.Configurations);
            UndoManagerObject undo = new UndoManagerObject();
            undo.RegisterViewModel(mission);
            mission.Name = "Dialogue1";
            // The Privately variants must add without pushing undo steps, as the empty UndoStack
            // below checks.
            Conversation conversation = mission.AddNewConversationPrivately(-1);
            undo.RegisterViewModel(conversation);
            conversation.AddNewLinePrivately(-1);

            Assert.Single(mission.Conversations);
            Assert.Single(mission.Conversations[0].Lines);
            // A new dialogue has no file until one is given to it.
            Assert.Equal(String.Empty, mission.Filename);
            Assert.False(mission.DirtyManager.Dirty);
            Assert.Empty(undo.UndoStack);
        }

        [Fact]
        public void SavedDialogueOpensAgainEqual()
        {
            MissionDialogue mission = m_project.CreateMission();
            // Setting Type to the random event type must come back as RandomEventMission after the
            // reload.
            mission.Type = MissionDialogue.RandomEventType;
            mission.IsMultiplayer = true;
            Conversation conversation = mission.Conversations[0];
            conversation.Random = true;
            conversation.Locked = true;
            conversation.Voice = "Deep";
            conversation.UseVoice = true;
            mission.SaveMissionDialogue();

            // Opening the saved path gives a separate object. The comparisons below project both
            // sides into anonymous types, which compare by value field by field.
            MissionDialogue loaded = new MissionDialogue(mission.Filename, m_project.Configurations);

            // The name is taken from the file name mission.dstar.
            Assert.Equal(new[] { "mission", "Harbour", "HB1", "HB1AU" }, new[] { loaded.Name, loaded.MissionName, loaded.MissionId, loaded.MissionSubtitleId });
            Assert.True(loaded.RandomEventMission);
            Assert.True(loaded.IsMultiplayer);
            Assert.Equal(mission.Conversations.Select(c => new { c.Root, c.Random, c.Locked, c.ModelName, c.Voice, c.UseVoice }),
                loaded.Conversations.Select(c => new { c.Root, c.Random, c.Locked, c.ModelName, c.Voice, c.UseVoice }));
            Assert.Equal(mission.Conversations.SelectMany(c => c.Lines).Select(l => new { l.Character, l.Dialogue, l.Filename, l.Speaker, l.Listener }),
                loaded.Conversations.SelectMany(c => c.Lines).Select(l => new { l.Character, l.Dialogue, l.Filename, l.Speaker, l.Listener }));
            Assert.False(loaded.DirtyManager.Dirty);
        }

        /// <summary>
        /// As Save As and Open do: the dialogue takes its file's name, whatever the file says.
        /// </summary>
        [Fact]
        public void DialogueIsNamedAfterItsFile()
        {
            MissionDialogue mission = m_project.CreateMission();

            // Setting Filename renames the dialogue, as Save As does.
            mission.Filename = m_project.PathOf("harbour.dstar");
            mission.SaveMissionDialogue();
            // The copy has the same contents under another name. Opening it must still give it the
            // new file's name.
            File.Copy(mission.Filename, m_project.PathOf("copy.dstar"));

            Assert.Equal("harbour", mission.Name);
            Assert.True(mission.DirtyManager.Dirty);
            Assert.Equal("copy", new MissionDialogue(m_project.PathOf("copy.dstar"), m_project.Configurations).Name);
        }

        [Fact]
        public void AutosaveWritesACopyAndLeavesTheDialogueAlone()
        {
            MissionDialogue mission = m_project.CreateMission();
            mission.MissionName = "Changed";
            // The autosave target sits beside the real file under another name and extension.
            string temp = m_project.PathOf("Mission1_Temp.das");

            // Writing to the temp path must leave Filename and the dirty flag as they were, and
            // must not touch the real file, which keeps the old mission name.
            mission.SaveMissionDialogueInTemp(temp);

            Assert.Equal(m_project.PathOf("mission.dstar"), mission.Filename);
            Assert.True(mission.DirtyManager.Dirty);
            Assert.Equal("Changed", new MissionDialogue(temp, m_project.Configurations).MissionName);
            Assert.Equal("Harbour", new MissionDialogue(mission.Filename, m_project.Configurations).MissionName);
        }

        [Fact]
        public void EditsMarkDirtyAndUndoRedoThem()
        {
            MissionDialogue mission = m_project.CreateMission();
            UndoManagerObject undo = new UndoManagerObject();
            // Only the line is registered, yet an edit to it must still mark the owning mission
            // dirty.
            Line line = mission.Conversations[0].Lines[0];
            undo.RegisterViewModel(line);

            line.Dialogue = "Ahoy.";
            Assert.True(mission.DirtyManager.Dirty);

            // The flag is cleared by hand, so the next check shows that the undo itself marks the
            // dialogue dirty again.
            mission.DirtyManager.Dirty = false;
            undo.Undo();
            Assert.Equal("Hello.", line.Dialogue);
            Assert.True(mission.DirtyManager.Dirty);
            undo.Redo();
            Assert.Equal("Ahoy.", line.Dialogue);
            // Redo moves the step back, which leaves one undo step and nothing to redo.
            Assert.Single(undo.UndoStack);
            Assert.Empty(undo.RedoStack);
        }

        [Fact]
        public void AddRemoveAndMoveAreUndone()
        {
            MissionDialogue mission = m_project.CreateMission();
            UndoManagerObject undo = new UndoManagerObject();
            undo.RegisterViewModel(mission);
            Conversation greet = mission.Conversations[0];
            undo.RegisterViewModel(greet);

            // This is the undoable add, unlike the Privately one. Index 1 puts the new
            // conversation between GREET and SHOP until the undo removes it.
            Conversation added = mission.AddNewConversation(1);
            Assert.Same(added, mission.Conversations[1]);
            undo.Undo();
            Assert.Equal(new[] { "GREET", "SHOP" }, mission.Conversations.Select(c => c.Root));

            // Undoing a remove must put back the same object at its old index, not a copy, as
            // Assert.Same checks.
            mission.RemoveConversation(0);
            undo.Undo();
            Assert.Same(greet, mission.Conversations[0]);

            Line first = greet.Lines[0];
            // Moving the first line to index 1 swaps the two greetings.
            greet.MoveLine(first, 1);
            Assert.Same(first, greet.Lines[1]);
            undo.Undo();
            Assert.Same(first, greet.Lines[0]);

            // These are two steps: removing "Hello." and then adding a new line. Undoing both
            // restores the original pair. Redo reapplies only the removal, so the added line does
            // not come back.
            greet.RemoveLine(0);
            greet.AddNewLine(-1);
            undo.Undo();
            undo.Undo();
            Assert.Equal(new[] { "Hello.", "Welcome." }, greet.Lines.Select(l => l.Dialogue));
            undo.Redo();
            Assert.Equal(new[] { "Welcome." }, greet.Lines.Select(l => l.Dialogue));
        }

        [Fact]
        public void CompositeStepIsUndoneAsOne()
        {
            MissionDialogue mission = m_project.CreateMission();
            UndoManagerObject undo = new UndoManagerObject();
            Conversation greet = mission.Conversations[0];
            foreach (Line line in greet.Lines)
            {
                undo.RegisterViewModel(line);
            }

            // Everything between Start and End becomes one undo step, so a single Undo restores
            // the filename of every line.
            undo.StartCompositeUndo();
            foreach (Line line in greet.Lines)
            {
                line.ResetFilename();
            }
            undo.EndCompositeUndo();

            Assert.Single(undo.UndoStack);
            undo.Undo();
            // Both GREET lines shared the code HB1_AAAA before the reset.
            Assert.All(greet.Lines, line => Assert.Equal("HB1_AAAA", line.Filename));
        }

        [Fact]
        public void GeneratedFilenamesTakeFreeCodes()
        {
            MissionDialogue mission = m_project.CreateMission();
            Conversation plain = m_project.AddConversation(mission, "PLAIN", "", "One.", "Two.");
            Conversation random = m_project.AddConversation(mission, "RANDOM", "", "A.", "B.");
            random.Random = true;

            Collection<Line> lines;
            // Each conversation's lines are generated before the next conversation is asked, so
            // the random conversation sees the plain one's codes as taken.
            plain.GetLinesThatNeedGenerating(out lines, false);
            plain.AutoGenerateFilenames(lines);
            random.GetLinesThatNeedGenerating(out lines, false);
            random.AutoGenerateFilenames(lines);

            // AAAA and AAAB are in use by GREET and SHOP.
            Assert.Equal(new[] { "HB1_AAAC", "HB1_AAAD" }, plain.Lines.Select(l => l.Filename));
            // The random conversation gives all its lines one code, the next free one, AAAE. The
            // _01 and _02 key suffixes tell the lines apart.
            Assert.Equal(new[] { "HB1_AAAE", "HB1_AAAE" }, random.Lines.Select(l => l.Filename));
            Assert.Equal(new[] { "HB1_AAAE_01", "HB1_AAAE_02" }, random.Lines.Select(l => l.Key));
        }

        [Fact]
        public void OnlyUnlockedConversationsAreRegeneratedWhole()
        {
            MissionDialogue mission = m_project.CreateMission();
            Conversation greet = mission.Conversations[0];
            // Clearing one filename makes that line need generating, even in a locked
            // conversation.
            greet.Lines[1].Filename = String.Empty;
            Collection<Line> lines;

            greet.Locked = true;
            // True asks for the whole conversation, but a locked conversation still returns only
            // the line that has no filename.
            greet.GetLinesThatNeedGenerating(out lines, true);
            Assert.Equal(new[] { greet.Lines[1] }, lines);

            greet.Locked = false;
            greet.GetLinesThatNeedGenerating(out lines, true);
            // Once unlocked, every line is returned, including lines that already have a filename.
            Assert.Equal(greet.Lines, lines);
        }

        [Fact]
        public void RandomConversationKeepsTheCodeItHas()
        {
            MissionDialogue mission = m_project.CreateMission();
            Conversation greet = mission.Conversations[0];
            // Made random, the conversation gives the added line its existing HB1_AAAA rather than
            // a new code.
            greet.Random = true;
            Line added = greet.AddNewLine(-1);

            Collection<Line> lines;
            greet.GetLinesThatNeedGenerating(out lines, false);
            greet.AutoGenerateFilenames(lines);

            Assert.Equal("HB1_AAAA", added.Filename);
        }

        [Fact]
        public void ValidationNamesEachProblem()
        {
            MissionDialogue mission = m_project.CreateMission();
            List<string> errors = new List<string>();
            // The fixture mission starts out valid.
            Assert.True(mission.IsMissionValid(ref errors));

            mission.MissionId = String.Empty;
            mission.MissionSubtitleId = String.Empty;
            // Three faults follow: no mission id, no subtitle id and a duplicate root GREET. The
            // error count stays at three, so the two added conversations must add no errors, and
            // the errors must come in this order.
            mission.Conversations[1].Root = "GREET";
            mission.AddNewConversation(-1);
            mission.AddNewConversation(-1);

            Assert.False(mission.IsMissionValid(ref errors));
            Assert.Equal(3, errors.Count);
            Assert.Contains("mission id", errors[0]);
            Assert.Contains("subtitle id", errors[1]);
            Assert.Contains("'GREET'", errors[2]);
        }

        [Fact]
        public void CharactersAreFoundByGuidThenNameElseMissing()
        {
            MissionDialogue mission = m_project.CreateMission();
            Conversation greet = mission.Conversations[0];
            // A known GUID with a stale name: loading takes the configured name, Player.
            greet.Lines[0].Character = new KeyValuePair<Guid, string>(TestProject.Player, "Old name");
            // An unknown GUID with a known name: loading falls back to the name and takes
            // Narrator's GUID.
            greet.Lines[1].Character = new KeyValuePair<Guid, string>(Guid.NewGuid(), "Narrator");
            // Neither the GUID nor the name is configured, so Pirate is reported missing.
            mission.Conversations[1].Lines[0].Character = new KeyValuePair<Guid, string>(Guid.NewGuid(), "Pirate");
            mission.SaveMissionDialogue();

            MissionDialogue loaded = new MissionDialogue(mission.Filename, m_project.Configurations);
            Assert.Equal("Player", loaded.Conversations[0].Lines[0].CharacterName);
            Assert.Equal(TestProject.Narrator, loaded.Conversations[0].Lines[1].CharacterGuid);
            Assert.Equal(new[] { "Pirate" }, loaded.GetMissingCharacterNames());

            // Once the character exists, reconnecting by name resolves it and marks the dialogue
            // dirty.
            m_project.Configurations.AddCharacter("Pirate");
            loaded.ReconnectCharacter("Pirate");
            Assert.Empty(loaded.GetMissingCharacterNames());
            Assert.True(loaded.DirtyManager.Dirty);
        }
    }
}
