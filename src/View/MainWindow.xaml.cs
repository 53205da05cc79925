/*
 * Ties the main window's menu items and window events to the shared App.Controller, which is also
 * the window's data context. Most handlers read the selected dialogue, conversation or line from
 * the controller, check it and pass it on, and moves are checked against the collection's bounds
 * here before the controller is called. Dialogues opened at load, through Open or from an autosave
 * are checked for characters their lines use but the configuration lacks, and the user is asked
 * whether to add each one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LORVIVIO.Base.Collections;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Voices;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the tabs, the selected mission and the menu that
    /// reaches every job of the controller.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constructor(s)
        public MainWindow()
        {
            // Bindings read from the controller, and the controller is handed this window.
            InitializeComponent();
            this.DataContext = App.Controller;
            App.Controller.MainWindow = this;
        }
        #endregion // Constructor(s)

        #region Window Events
        /// <summary>
        /// Dialogues given on the command line were opened before the window existed; their
        /// missing characters are asked about now.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ToList walks a snapshot, so the loop does not fail if Missions changes while a
            // missing-character dialog is open.
            foreach (MissionDialogue mission in App.Controller.Missions.ToList())
            {
                CheckMissingCharacters(mission);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // When CloseAllDialogue returns false the window stays open.
            if (!App.Controller.CloseAllDialogue())
            {
                e.Cancel = true;
            }
        }
        #endregion // Window Events

        #region File Menu
        private void New_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.CreateNewDialogue();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            List<string> filenames;
            // Each opened file is looked up again by name among the open missions; a name with no
            // open mission gives null, which the check skips.
            if (App.Controller.OpenDialogue(out filenames))
            {
                foreach (string filename in filenames)
                {
                    CheckMissingCharacters(App.Controller.IsFileAlreadyOpen(filename));
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string filename = String.Empty;
            App.Controller.SaveDialogue(App.Controller.SelectedDialogue, false, ref filename);
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            // Save As needs a selected dialogue; with none nothing happens.
            if (App.Controller.SelectedDialogue == null)
            {
                return;
            }
            string filename = String.Empty;
            App.Controller.SaveAsDialogue(App.Controller.SelectedDialogue, 1, false, ref filename);
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.SaveAll();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.CloseCurrentDialogue();
        }

        private void CloseAll_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.CloseAllDialogue();
        }

        private void LoadAutosave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            // The dialog starts in the controller's autosave folder and shows only .das files.
            dialog.InitialDirectory = App.Controller.AutoSaveDirectory;
            dialog.Filter = "dialogue star autosave files (*.das)|*.das";
            if (dialog.ShowDialog() == true)
            {
                App.Controller.LoadAutosaveFile(dialog.FileName);
                // The check runs on whichever dialogue is selected after the load.
                CheckMissingCharacters(App.Controller.SelectedDialogue);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Window_Closing, so open dialogues are handled there just as for
            // a close from the title bar.
            this.Close();
        }
        #endregion // File Menu

        #region Edit Menu
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The undo manager follows the selected dialogue and is null when none is selected, so
            // Undo and Redo then do nothing.
            if (App.Controller.SelectedUndoManager != null)
            {
                App.Controller.SelectedUndoManager.Undo();
            }
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (App.Controller.SelectedUndoManager != null)
            {
                App.Controller.SelectedUndoManager.Redo();
            }
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            // Shown modeless, so editing goes on while it is open; as an owned window it stays
            // above this one.
            SearchWindow window = new SearchWindow();
            window.Owner = this;
            window.Show();
        }
        #endregion // Edit Menu

        #region Conversation Menu
        /// <summary>
        /// A new conversation goes after the selected one, or at the end.
        /// </summary>
        private void AddConversation_Click(object sender, RoutedEventArgs e)
        {
            MissionDialogue mission = App.Controller.SelectedDialogue;
            if (mission != null)
            {
                // IndexOf gives -1 when nothing is selected, and -1 is passed on for the end; with
                // the selection at index 2 the new conversation goes to index 3.
                int index = mission.Conversations.IndexOf(App.Controller.SelectedConversation);
                App.Controller.AddNewConversation(mission, index < 0 ? -1 : index + 1);
            }
        }

        private void RemoveConversation_Click(object sender, RoutedEventArgs e)
        {
            MissionDialogue mission = App.Controller.SelectedDialogue;
            if (mission != null)
            {
                // The index is -1 when no conversation of this mission is selected.
                App.Controller.RemoveConversation(mission, mission.Conversations.IndexOf(App.Controller.SelectedConversation));
            }
        }

        private void MoveConversationUp_Click(object sender, RoutedEventArgs e)
        {
            MoveConversation(-1);
        }

        private void MoveConversationDown_Click(object sender, RoutedEventArgs e)
        {
            MoveConversation(1);
        }

        private void UnlockConversation_Click(object sender, RoutedEventArgs e)
        {
            // Unlock acts on the selected conversation only; with none selected nothing happens.
            if (App.Controller.SelectedConversation != null)
            {
                App.Controller.UnlockConversation(App.Controller.SelectedConversation);
            }
        }

        private void UnlockAllConversations_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.UnlockAllConversation(App.Controller.SelectedDialogue);
        }

        private void GenerateFilenames_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.AutoGenerateFilenamesForConversation();
        }

        private void GenerateAllFilenames_Click(object sender, RoutedEventArgs e)
        {
            // Generating all filenames needs a selected dialogue, while the single-conversation
            // handler above calls the controller without a check.
            if (App.Controller.SelectedDialogue != null)
            {
                App.Controller.AutoGenerateFilenamesForAllConversations();
            }
        }
        #endregion // Conversation Menu

        #region Line Menu
        /// <summary>
        /// A new line goes after the selected one, or at the end.
        /// </summary>
        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            Conversation conversation = App.Controller.SelectedConversation;
            if (conversation != null)
            {
                int index = conversation.Lines.IndexOf(App.Controller.SelectedLine);
                App.Controller.AddNewLine(conversation, index < 0 ? -1 : index + 1);
            }
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            Conversation conversation = App.Controller.SelectedConversation;
            if (conversation != null)
            {
                App.Controller.RemoveLine(conversation, conversation.Lines.IndexOf(App.Controller.SelectedLine));
            }
        }

        private void MoveLineUp_Click(object sender, RoutedEventArgs e)
        {
            MoveLine(-1);
        }

        private void MoveLineDown_Click(object sender, RoutedEventArgs e)
        {
            MoveLine(1);
        }

        private void ReplaceCharacter_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ShowCharacterReplacementDialog(this);
        }
        #endregion // Line Menu

        #region Export Menu
        /// <summary>
        /// The menu item's tag says singleplayer (SP), multiplayer (MP) or both.
        /// </summary>
        private void ExportTranslation_Click(object sender, RoutedEventArgs e)
        {
            // Only the tag "MP" gives true; "SP" or any other tag gives false.
            App.Controller.ExportMissionsForTranslation(false, (string)((MenuItem)sender).Tag == "MP");
        }

        private void ExportPlaceholder_Click(object sender, RoutedEventArgs e)
        {
            // The same as ExportTranslation_Click, but with the first flag true.
            App.Controller.ExportMissionsForTranslation(true, (string)((MenuItem)sender).Tag == "MP");
        }

        private void ExportCurrentPlaceholder_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ExportCurrentMissionsPlaceholder();
        }

        private void ExportMissions_Click(object sender, RoutedEventArgs e)
        {
            string tag = (string)((MenuItem)sender).Tag;
            // The tag sets two flags: "SP" gives (true, false), "MP" gives (false, true), and any
            // other tag gives (true, true).
            App.Controller.ExportMissions(tag != "MP", tag != "SP");
        }

        private void ExportRandomEvents_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ExportAllRandomMissions();
        }

        private void ExportVoices_Click(object sender, RoutedEventArgs e)
        {
            // The window is passed as the sender that the export dialog is shown for.
            App.Controller.ExportVoices(this);
        }
        #endregion // Export Menu

        #region Tools Menu
        /// <summary>
        /// The dialog edits copies; on Save they become the configuration's characters and voices
        /// and the configuration file is saved.
        /// </summary>
        private void Characters_Click(object sender, RoutedEventArgs e)
        {
            CharacterDialog dialog = new CharacterDialog();
            // The copies keep a cancelled dialog from changing the configuration's dictionaries.
            dialog.Characters = Copy(App.Controller.Configurations.Characters);
            dialog.CharacterVoices = Copy(App.Controller.Configurations.CharacterVoices);
            // A new VoiceRepository is made each time the dialog opens.
            dialog.InstalledVoices = new VoiceRepository();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                // The new dictionaries are in place before RegisterCharacterChange and the save,
                // so both see the edited values.
                App.Controller.Configurations.Characters = dialog.Characters;
                App.Controller.Configurations.CharacterVoices = dialog.CharacterVoices;
                App.Controller.Configurations.RegisterCharacterChange();
                App.Controller.SaveConfigFile();
            }
        }

        private void ReloadConfiguration_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ReloadConfigFile(this);
        }

        private void FolderValidation_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.FolderValidation();
        }

        private void SfxValidation_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.SfxValidation();
        }

        private void UnusedConversations_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ShowUnusedConversationsWindow();
        }
        #endregion // Tools Menu

        #region Help Menu
        private void About_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.ShowAboutDialog(this);
        }
        #endregion // Help Menu

        #region Private Methods
        /// <summary>
        /// Moves the selected conversation by offset, -1 up or 1 down, only if it stays inside the
        /// list.
        /// </summary>
        private void MoveConversation(int offset)
        {
            MissionDialogue mission = App.Controller.SelectedDialogue;
            if (mission == null || App.Controller.SelectedConversation == null)
            {
                return;
            }
            // With the selection first, up gives -1, and with it last, down gives Count; both fall
            // outside the range and no move is made.
            int index = mission.Conversations.IndexOf(App.Controller.SelectedConversation) + offset;
            if (index >= 0 && index < mission.Conversations.Count)
            {
                App.Controller.MoveConversation(App.Controller.SelectedConversation, index);
            }
        }

        private void MoveLine(int offset)
        {
            Conversation conversation = App.Controller.SelectedConversation;
            if (conversation == null || App.Controller.SelectedLine == null)
            {
                return;
            }
            // The same bounds rule as for conversations: a move past either end of Lines is
            // dropped.
            int index = conversation.Lines.IndexOf(App.Controller.SelectedLine) + offset;
            if (index >= 0 && index < conversation.Lines.Count)
            {
                App.Controller.MoveLine(App.Controller.SelectedLine, index);
            }
        }

        /// <summary>
        /// Asks once for each character the mission's lines use and the configuration lacks. Add
        /// puts it into the configuration, points those lines at it and saves the configuration;
        /// Leave leaves them. A name added while checking an earlier file is not asked again.
        /// </summary>
        private void CheckMissingCharacters(MissionDialogue mission)
        {
            // Open_Click and LoadAutosave_Click can pass null, when no open mission matches the
            // file or none is selected.
            if (mission == null)
            {
                return;
            }
            foreach (string characterName in mission.GetMissingCharacterNames())
            {
                // A name already in the configuration, for instance one added while an earlier
                // mission was checked, only needs the lines pointed at it.
                if (App.Controller.ContainsCharacterName(characterName))
                {
                    mission.ReconnectCharacter(characterName);
                    continue;
                }
                MissingCharacterDialog dialog = new MissingCharacterDialog(characterName);
                dialog.Owner = this;
                // True means the user chose Add; otherwise those lines are left as they are and
                // the next name is asked about.
                if (dialog.ShowDialog() == true)
                {
                    App.Controller.AddCharacter(characterName);
                    mission.ReconnectCharacter(characterName);
                    // The configuration is saved after each added name, not once at the end.
                    App.Controller.SaveConfigFile();
                }
            }
        }

        private static ObservableDictionary<Guid, string> Copy(ObservableDictionary<Guid, string> source)
        {
            // A new dictionary with the same pairs, so adding or removing entries in the dialog
            // leaves the source as it was.
            ObservableDictionary<Guid, string> copy = new ObservableDictionary<Guid, string>();
            foreach (KeyValuePair<Guid, string> pair in source)
            {
                copy.Add(pair.Key, pair.Value);
            }
            return copy;
        }
        #endregion // Private Methods
    }
}
