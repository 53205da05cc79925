/*
 * Coordinates a dialogue editor. It keeps the open mission dialogues, tracks the selected
 * dialogue, conversation and line, and drives saving, exporting and validation through message
 * boxes and Perforce. Missions and UndoManagers are parallel lists: the undo manager at index i
 * belongs to the mission at index i, and every add or remove keeps them in step. The constructor
 * must finish before anything else runs: it syncs the configuration file, shuts the application
 * down if that fails, reads the model enum file, loads configurations and starts a two-minute
 * autosave timer. Each save, close and export turns that timer off while it prompts or writes and
 * turns it back on before returning. Validation loads every .dstar file in the American dialogue
 * directory and checks wav filenames or runs of SFX lines against them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;

using Microsoft.Win32;

using LORVIVIO.Base.Configuration;
using LORVIVIO.Base.Logging;
using LORVIVIO.Base.Logging.Universal;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Config;
using LORVIVIO.Model.Dialogue.Search;
using LORVIVIO.Model.Dialogue.UndoManager;
using LORVIVIO.Platform;
using LORVIVIO.SourceControl.Perforce;

using ApplicationAttributes = DialogueStar.ApplicationAttributes;
using CharacterReplacement = DialogueStar.View.CharacterReplacement;
using Configuration = LORVIVIO.Base.Configuration;
using Conversations = DialogueStar.View.Conversations;
using ExportDialog = DialogueStar.View.ExportDialog;
using FolderValidation = DialogueStar.View.FolderValidation;
using Lines = DialogueStar.View.Lines;
using MainWindow = DialogueStar.View.MainWindow;
using Model = LORVIVIO.Model.Dialogue;
using P4API;
using P4API.Exceptions;
using SearchAttribute = DialogueStar.Dialogs.SearchAttribute;
using ShowUnusedConversations = DialogueStar.View.ShowUnusedConversations;
using VoicesExport = DialogueStar.View.VoicesExport;

namespace DialogueStar
{
    public partial class Controller : INotifyPropertyChanged
    {
        #region Events
        /// <summary>
        /// Raised by OnPropertyChanged so bound views refresh when a selection or the search
        /// attribute list changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local before the null check, so a subscriber that leaves
        /// between the check and the call cannot cause a null reference. An
        /// InvalidOperationException from the first call gets exactly one retry. Anything the retry
        /// throws is logged and swallowed, so a property setter never fails because of a listener.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                try
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
                catch (InvalidOperationException)
                {
                    // Second attempt with the same arguments. A failure here is only logged, and
                    // the caller carries on as if the notification went through.
                    try
                    {
                        handler(this, new PropertyChangedEventArgs(name));
                    }
                    catch (Exception ex)
                    {
                        Log.Log__Exception(ex, "Deferred Refresh Exception?");
                    }
                }
            }
        }
        #endregion // Events

        #region Variables
        public System.Windows.DataObject InternalClipBoard;

        private DialogueConfigurations m_configurations;

        /// <summary>
        /// One undo manager per open mission, stored at the same index as that mission in
        /// m_missions. Code finds the manager for a mission with m_missions.IndexOf, so the two
        /// lists must never drift apart.
        /// </summary>
        private ObservableCollection<UndoManagerObject> m_undoManagers;

        private ObservableCollection<Model.MissionDialogue> m_missions;

        /// <summary>
        /// The backing fields for the selection are written through their properties, so that the
        /// history dictionaries get updated. The constructor is the only place that sets them
        /// directly.
        /// </summary>
        private Model.MissionDialogue m_selectedDialogue;

        private UndoManagerObject m_selectedUndoManager;

        private Conversation m_selectedConversation;

        private Line m_selectedLine;

        private Conversations m_conversationUserControl;

        private Lines m_lineUserControl;

        private MainWindow m_mainWindow;

        /// <summary>
        /// Game configuration created in the constructor. It supplies the project root, the default
        /// branch and its Assets and Script paths, and the tools bin folder.
        /// </summary>
        private IConfig m_gameView;

        /// <summary>
        /// A single Perforce connection object. It is connected and disconnected around each
        /// operation and is not held open between calls.
        /// </summary>
        private P4 m_p4;

        private ObservableCollection<SearchAttribute> m_searchAttributes;

        private string m_configPath;

        /// <summary>
        /// Folder scanned for .dstar files by export, search-all and validation. It starts under
        /// the branch Assets folder, and ShowExportDialog may replace it with the stored or chosen
        /// source directory.
        /// </summary>
        private string m_americanDialogueDirectory;

        /// <summary>
        /// Folder for autosave copies, each named "&lt;dialogue name&gt;_Temp.das". Prompts that
        /// discard changes and successful saves delete the matching copy.
        /// </summary>
        private string m_autoSaveDirectory;

        private System.Timers.Timer m_autoSaveTimer;

        /// <summary>
        /// Maps each name in the model enum file to its numeric value. The random event export uses
        /// it to decide which conversation models get identifier entries, and to write their
        /// numbers.
        /// </summary>
        private Dictionary<string, double> m_modelNames;

        /// <summary>
        /// The same names as ModelNames, kept in the order they appear in the enum file.
        /// </summary>
        private ObservableCollection<string> m_modelStringNames;

        /// <summary>
        /// Source of the default names "Dialogue1", "Dialogue2" and so on. LoadAutosaveFile also
        /// increments it, so recovered dialogues move the next default number on too.
        /// </summary>
        private uint m_createdCount;

        /// <summary>
        /// Language passed to Configurations.GetExportPaths and to the export dialog, which picks
        /// the set of export file paths.
        /// </summary>
        private DialogueLanguage CurrentLanguage;

        /// <summary>
        /// Assigned to P4.User before each Perforce connection.
        /// </summary>
        private string p4userName;

        /// <summary>
        /// Remembers, for each dialogue, the index of the conversation that was selected when the
        /// user left it, so coming back restores the same conversation.
        /// </summary>
        private Dictionary<Model.MissionDialogue, int> selectionHistory;

        /// <summary>
        /// Remembers, for each conversation, the index of the line that was selected when the user
        /// left it.
        /// </summary>
        private Dictionary<Conversation, int> selectionLineHistory;
        #endregion // Variables

        #region Properties
        public DialogueConfigurations Configurations
        {
            get { return m_configurations; }
            set { m_configurations = value; }
        }

        public ObservableCollection<UndoManagerObject> UndoManagers
        {
            get { return m_undoManagers; }
            set { m_undoManagers = value; }
        }

        public ObservableCollection<Model.MissionDialogue> Missions
        {
            get { return m_missions; }
            set { m_missions = value; }
        }

        private uint CreatedCount
        {
            get { return m_createdCount; }
            set { m_createdCount = value; }
        }

        /// <summary>
        /// Setting a dialogue restores its remembered conversation and picks its undo manager by
        /// index. The new value must already be in Missions, because UndoManagers[-1] would throw.
        /// Example: with conversation 2 selected in dialogue A, switching to B stores A→2.
        /// Switching back reselects A's third conversation if A still has at least three, and that
        /// in turn restores the line.
        /// </summary>
        public Model.MissionDialogue SelectedDialogue
        {
            get { return m_selectedDialogue; }
            set
            {
                if (m_selectedDialogue != null)
                {
                    // IndexOf gives -1 when no conversation is selected or the selected one
                    // belongs to another dialogue. Math.Max stores 0 in that case.
                    selectionHistory[m_selectedDialogue] = Math.Max(0, m_selectedDialogue.Conversations.IndexOf(m_selectedConversation));
                }

                m_selectedDialogue = value;
                OnPropertyChanged("SelectedDialogue");

                if (m_selectedDialogue != null)
                {
                    int conversationIndex = 0;
                    if (selectionHistory.ContainsKey(m_selectedDialogue))
                    {
                        conversationIndex = selectionHistory[m_selectedDialogue];
                    }
                    // If conversations were removed and the remembered index is now out of range,
                    // SelectedConversation is not changed by this setter.
                    if (m_selectedDialogue.Conversations.Count > conversationIndex)
                    {
                        SelectedConversation = m_selectedDialogue.Conversations[conversationIndex];
                    }
                    // Relies on the parallel-list rule: the undo manager shares the mission's
                    // index.
                    int index = Missions.IndexOf(m_selectedDialogue);
                    SelectedUndoManager = UndoManagers[index];
                }
                else
                {
                    // Clearing the dialogue clears only the undo manager. The conversation and
                    // line selections keep their last values.
                    SelectedUndoManager = null;
                }
            }
        }

        public UndoManagerObject SelectedUndoManager
        {
            get { return m_selectedUndoManager; }
            set
            {
                m_selectedUndoManager = value;
                OnPropertyChanged("SelectedUndoManager");
            }
        }

        /// <summary>
        /// Works like SelectedDialogue one level down. It stores the line index of the conversation
        /// being left, then restores the remembered line of the new one (default 0) when that index
        /// is still within its Lines.
        /// </summary>
        public Conversation SelectedConversation
        {
            get { return m_selectedConversation; }
            set
            {
                if (m_selectedConversation != null)
                {
                    // A line not found in the conversation gives -1, which is stored as 0.
                    selectionLineHistory[m_selectedConversation] = Math.Max(0, m_selectedConversation.Lines.IndexOf(m_selectedLine));
                }

                m_selectedConversation = value;
                OnPropertyChanged("SelectedConversation");

                if (m_selectedConversation != null)
                {
                    int lineIndex = 0;
                    if (selectionLineHistory.ContainsKey(m_selectedConversation))
                    {
                        lineIndex = selectionLineHistory[m_selectedConversation];
                    }
                    // If the remembered index is past the end, SelectedLine keeps its previous
                    // value.
                    if (m_selectedConversation.Lines.Count > lineIndex)
                    {
                        SelectedLine = m_selectedConversation.Lines[lineIndex];
                    }
                }
            }
        }

        public Line SelectedLine
        {
            get { return m_selectedLine; }
            set 
            { 
                m_selectedLine = value;
                OnPropertyChanged("SelectedLine"); 
            }
        }

        public Conversations ConversationUserControl
        {
            get { return m_conversationUserControl; }
            set { m_conversationUserControl = value; }
        }

        public Lines LineUserControl
        {
            get { return m_lineUserControl; }
            set { m_lineUserControl = value; }
        }

        public MainWindow MainWindow
        {
            get { return m_mainWindow; }
            set { m_mainWindow = value; }
        }

        public IConfig GameView
        {
            get { return m_gameView; }
            set { m_gameView = value; }
        }

        /// <summary>
        /// Default branch of the game project. The constructor uses its Assets and Script paths, so
        /// m_gameView must be assigned before this is read.
        /// </summary>
        public IBranch Branch
        {
            get { return m_gameView.Project.DefaultBranch; }
        }

        public P4 P4
        {
            get { return m_p4; }
            set { m_p4 = value; }
        }

        /// <summary>
        /// Replacing the whole collection raises PropertyChanged, so bindings pick up the new list.
        /// </summary>
        public ObservableCollection<SearchAttribute> SearchAttributes
        {
            get { return m_searchAttributes; }
            set 
            { 
                m_searchAttributes = value;
                OnPropertyChanged("SearchAttributes");
            }
        }

        public string ConfigPath
        {
            get { return m_configPath; }
            set { m_configPath = value; }
        }

        public string AmericanDialogueDirectory
        {
            get { return m_americanDialogueDirectory; }
            set { m_americanDialogueDirectory = value; }
        }

        public string AutoSaveDirectory
        {
            get { return m_autoSaveDirectory; }
            set { m_autoSaveDirectory = value; }
        }

        public System.Timers.Timer AutoSaveTimer
        {
            get { return m_autoSaveTimer; }
            set { m_autoSaveTimer = value; }
        }

        public Dictionary<string, double> ModelNames
        {
            get { return m_modelNames; }
            set { m_modelNames = value; }
        }

        public ObservableCollection<string> ModelStringNames
        {
            get { return m_modelStringNames; }
            set { m_modelStringNames = value; }
        }
        #endregion // Properties

        #region Constructor(s)
        /// <summary>
        /// The order of steps matters. The history dictionaries are created first because the
        /// selection setters write to them. The game config must exist before Branch is read, and
        /// the configuration file must be synced before DialogueConfigurations reads it. If the
        /// sync fails, the constructor flushes the log, asks the application to shut down with exit
        /// code 1 and returns early, and the collections and timer stay unset.
        /// </summary>
        public Controller()
        {
            selectionHistory = new Dictionary<Model.MissionDialogue, int>();
            selectionLineHistory = new Dictionary<Conversation, int>();

            // Set up logging
            string logFilename = Path.Combine(Directory.GetCurrentDirectory(), "DialogueStar.log");
            LogFactory.CreateUniversalLogFile(Log.StaticLog);
            // Kept in a local so the fatal path below can flush it before shutting down.
            UniversalLogFile file = new UniversalLogFile(logFilename, FileMode.CreateNew, FlushMode.Direct, Log.StaticLog, 1000);

            // The TEMP environment variable plus a fixed subfolder with a trailing backslash.
            // CreateDirectory does nothing when the folder already exists.
            m_autoSaveDirectory = Environment.GetEnvironmentVariable("TEMP") + "\\DialogueStar_AutoSaves\\";
            Directory.CreateDirectory(m_autoSaveDirectory);

            Directory.GetCurrentDirectory();
            m_gameView = ConfigFactory.CreateConfig();
            // The configuration lives at Assets\Dialogue\Config\Configurations.xml on the default
            // branch.
            m_configPath = Path.Combine(Branch.Assets, "Dialogue", "Config", "Configurations.xml");

            string configDirectory = Path.Combine(Branch.Assets, "Dialogue", "Config");
            m_americanDialogueDirectory = Path.Combine(Branch.Assets, "Dialogue", "American");

            // "..." is the Perforce wildcard for every file below the Dialogue folder. It is used
            // for the sync after the config file has been fetched.
            string assetsWildCard = Path.Combine(Branch.Assets, "Dialogue\\...");

            if (!Directory.Exists(configDirectory))
            {
                Directory.CreateDirectory(configDirectory);
            }
            if (!Directory.Exists(m_americanDialogueDirectory))
            {
                Directory.CreateDirectory(m_americanDialogueDirectory);
            }
            if (!Directory.Exists(assetsWildCard))
            {
                Directory.CreateDirectory(assetsWildCard);
            }

            Log.Log__Message("m_configPath {0}", m_configPath);

            P4 = new P4();
            P4.User = p4userName;
            Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);

            // Get the latest configuaration file.
            bool getLatestConfigFileSuccess = false;
            // Perforce commands run with the project root as the working directory. The finally
            // block restores the previous directory and disconnects even if connecting or syncing
            // throws.
            string currentDirectory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(m_gameView.Project.Root);
                P4.Connect();

                // fetch latest configuaration file.
                getLatestConfigFileSuccess = GetLatestConfigFile(P4);
                if (getLatestConfigFileSuccess)
                {
                    P4.Run("sync", assetsWildCard);
                }

                // Warn when a newer build of the tool is available.
                string toolsWildCard = Path.Combine(m_gameView.ToolsBin, "dialogueStar", "...");
                // "sync -n" previews without transferring files. Any record means files under the
                // tool's bin folder differ from the depot, so the user is warned but startup
                // carries on.
                P4RecordSet syncPreview = P4.Run("sync", "-n", toolsWildCard);
                if (syncPreview.Records.Length > 0)
                {
                    System.Windows.MessageBox.Show(
                        "There is a new version of Dialogue Star available in perforce, please consider closing this session down and grabbing latest.",
                        "Version Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation
                    );
                }
            }
            catch (Exception e)
            {
                // Any exception ends up here. If it is thrown before GetLatestConfigFile returns,
                // the flag stays false and the fatal path below runs. A failure in the later asset
                // sync or version check leaves the flag true, so startup continues.
                Log.Log__Exception(e, "Unhandled Perforce exception while trying to connect to the p4 server.");
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
                P4.Disconnect();
            }

            if (!getLatestConfigFileSuccess)
            {
                // Shown only when the config file could not be synced or is missing afterwards.
                System.Windows.MessageBox.Show(
                    String.Format("Unable to open dialogue star without first grabbing the latest configuration file '{0}' and a perforce error has occurred.", this.m_configPath), 
                    "Fatal Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                file.Flush();
                // Shutdown does not stop this constructor by itself, so the return below is needed
                // to skip the rest of the setup.
                System.Windows.Application.Current.Shutdown(1);
                return;
            }

            ModelNames = new Dictionary<string, double>();
            ModelStringNames = new ObservableCollection<string>();
            // The enum file sits under the branch Script folder at core\game\data\model_enums.sch.
            // When it is absent, both model collections stay empty.
            String modelNamesFileName = Path.Combine(new string[] { Branch.Script, "core", "game", "data", "model_enums.sch" });
            if (File.Exists(modelNamesFileName))
            {
                StreamReader readerFile = new StreamReader(modelNamesFileName);
                string s = readerFile.ReadLine();
                while (s != null)
                {
                    // Only lines containing '=' are considered. Everything before the first '='
                    // becomes the key, exactly as written.
                    if (s.Contains('='))
                    {
                        // Trailing commas are removed first, so "NAME=12," parses. Example:
                        // "NAME=12," becomes "NAME=12", i is 4, v is "12", and ModelNames["NAME"]
                        // is 12.
                        s = s.TrimEnd(new char[] { ',' });
                        int i = s.IndexOf('=');
                        string v = s.Substring(i + 1);
                        // A value followed by a space and more text is cut at the first space.
                        // "NAME=12 // x" gives "12". With "NAME = 12", v starts with a space and
                        // becomes empty, so that line is skipped.
                        if (v.Contains(" "))
                        {
                            int stripIndex = v.IndexOf(" ");
                            v = v.Substring(0, stripIndex);
                            v = v.TrimEnd(new char[] { ',' });
                        }
                        double value = 0;
                        // Lines whose value does not parse as a number are skipped. A name that
                        // appears twice makes Dictionary.Add throw.
                        if (Double.TryParse(v, out value))
                        {
                            ModelNames.Add(s.Remove(i), value);
                            ModelStringNames.Add(s.Remove(i));
                        }
                    }

                    s = readerFile.ReadLine();
                }
                readerFile.Close();
                readerFile = null;
            }

            // Load configurations
            m_configurations = new DialogueConfigurations(ConfigPath, m_gameView);

            // Set up misc.
            m_missions = new ObservableCollection<Model.MissionDialogue>();
            m_undoManagers = new ObservableCollection<UndoManagerObject>();
            m_searchAttributes = new ObservableCollection<SearchAttribute>();
            m_selectedDialogue = null;
            m_selectedConversation = null;
            m_selectedLine = null;


            // Set up the autosave timer.
            m_autoSaveTimer = new System.Timers.Timer();
            // 120000 ms, so dirty dialogues are written to the autosave folder every two minutes.
            m_autoSaveTimer.Interval = 120000;
            // Elapsed is raised on a thread-pool thread, so the handler is passed to the UI
            // thread, where the dialogues are opened, closed and edited.
            m_autoSaveTimer.Elapsed += (sender, e) => System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => m_autoSaveTimer_Elapsed(sender, e)));
            m_autoSaveTimer.Enabled = true;
        }
        #endregion // Constructor(s)

        #region Control Methods
        /// <summary>
        /// The mission and its undo manager are added to the lists before the first conversation is
        /// created. That lets AddNewConversationPrivately find the manager by index and register
        /// the new conversation and line with it. Selecting the mission last makes the setter
        /// choose the new manager.
        /// </summary>
        public void CreateNewDialogue()
        {
            m_createdCount++;
            String defaultName = "Dialogue" + m_createdCount.ToString();
            Model.MissionDialogue newMission = new MissionDialogue(defaultName, defaultName, m_configurations);
            newMission.Name = defaultName;
            newMission.MissionName = defaultName;
            m_missions.Add(newMission);

            UndoManagerObject newUndoManager = new UndoManagerObject();
            newUndoManager.RegisterViewModel(newMission);
            m_undoManagers.Add(newUndoManager);

            // -1 is passed straight to the mission's AddNewConversationPrivately, and also used
            // for the first line.
            AddNewConversationPrivately(newMission, -1);

            SelectedDialogue = newMission;
        }

        /// <summary>
        /// The timer is off while the save prompt is shown and is turned back on by every return
        /// path. PromptSingleSave returns false on Cancel or when the save does not go through, and
        /// the dialogue stays open. The manager is removed by index before the mission, which keeps
        /// the lists parallel. SelectedDialogue is not changed here.
        /// </summary>
        public void CloseCurrentDialogue()
        {
            m_autoSaveTimer.Enabled = false;
            if (m_selectedDialogue == null)
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            if (!PromptSingleSave(SelectedDialogue))
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            int index = m_missions.IndexOf(m_selectedDialogue);
            m_undoManagers[index].UnRegisterViewModel(m_selectedDialogue);
            m_undoManagers.RemoveAt(index);
            m_missions.Remove(m_selectedDialogue);
            m_autoSaveTimer.Enabled = true;
        }

        /// <summary>
        /// Same sequence as CloseCurrentDialogue, but for any open dialogue passed in. A null
        /// argument closes nothing.
        /// </summary>
        public void CloseDialogue(Model.MissionDialogue dialogue)
        {
            m_autoSaveTimer.Enabled = false;
            if (dialogue == null)
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            if (!PromptSingleSave(dialogue))
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            int index = m_missions.IndexOf(dialogue);
            m_undoManagers[index].UnRegisterViewModel(dialogue);
            m_undoManagers.RemoveAt(index);
            m_missions.Remove(dialogue);
            m_autoSaveTimer.Enabled = true;
        }

        /// <summary>
        /// Returns false if any prompt is cancelled or a save fails. Dialogues handled before that
        /// point stay saved or discarded, but none is closed. On success each mission is
        /// unregistered from its own manager before both lists are cleared.
        /// </summary>
        public bool CloseAllDialogue()
        {
            m_autoSaveTimer.Enabled = false;
            if (!PromptMultiplySave())
            {
                m_autoSaveTimer.Enabled = true;
                return false;
            }

            foreach (Model.MissionDialogue dialogue in m_missions)
            {
                int index = m_missions.IndexOf(dialogue);
                m_undoManagers[index].UnRegisterViewModel(dialogue);
            }

            m_undoManagers.Clear();
            m_missions.Clear();
            m_autoSaveTimer.Enabled = true;
            return true;
        }

        /// <summary>
        /// Returns true when the dialogue was written or the user chose to go on despite validation
        /// errors, and sets filename to the dialogue's Filename. With canContinue and a Yes answer
        /// it returns true without writing anything, so callers such as the close prompts proceed.
        /// Without canContinue, errors are shown and false is returned.
        /// </summary>
        public bool SaveDialogue(Model.MissionDialogue dialogue, bool canContinue, ref string filename)
        {
            if (dialogue == null)
            {
                filename = String.Empty;
                return false;
            }

            List<String> errors = new List<String>();
            if (!dialogue.IsMissionValid(ref errors))
            {
                String message = String.Format("Unable to save the file {0} due to the following errors:\n\n", dialogue.Name);
                // Errors are numbered from 1 in the message, one per line.
                int count = 1;
                foreach (String error in errors)
                {
                    message += String.Format("{0}. {1}\n", count.ToString(), error);
                    ++count;
                }

                if (canContinue)
                {
                    message += "\nDouble you wish to continue with the operation?";
                    MessageBoxResult result = System.Windows.MessageBox.Show(message, "Save Error", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    System.Windows.MessageBox.Show(message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

            }

            // From here the autosave timer stays off until the write finishes.
            m_autoSaveTimer.Enabled = false;
            string originalName = dialogue.Name;
            if (dialogue.Filename == String.Empty)
            {
                // A dialogue that has never been saved has an empty Filename, so Save As asks for
                // a location. Its cancel path turns the timer back on before returning false.
                if (!SaveAsDialogue(dialogue, 1, canContinue, ref filename))
                {
                    return false;
                }
            }
            else
            {
                // The private overload checks the file out in Perforce and writes it, but only if
                // the dialogue is dirty.
                SaveDialogue(dialogue, originalName);
            }

            m_autoSaveTimer.Enabled = true;
            // The filename is read back from the dialogue.
            filename = dialogue.Filename;
            return true;
        }

        /// <summary>
        /// Validates like SaveDialogue, then asks for a .dstar path starting in the American
        /// dialogue directory. The chosen path becomes the dialogue's Filename, and the private
        /// save writes to it. The name held before saving is passed on so the matching autosave
        /// copy is deleted. On success filename receives the new path.
        /// </summary>
        public bool SaveAsDialogue(Model.MissionDialogue dialogue, int dummy, bool canContinue, ref string filename)
        {
            List<String> errors = new List<String>();
            if (!dialogue.IsMissionValid(ref errors))
            {
                String message = String.Format("Unable to save the file {0} due to the following errors:\n\n", dialogue.Name);
                int count = 1;
                foreach (String error in errors)
                {
                    message += String.Format("{0}. {1}\n", count.ToString(), error);
                    ++count;
                }

                if (canContinue)
                {
                    message += "\nDouble you wish to continue with the operation?";
                    MessageBoxResult result = System.Windows.MessageBox.Show(message, "Save Error", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    System.Windows.MessageBox.Show(message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            if (dialogue == null)
            {
                filename = String.Empty;
                return false;
            }

            m_autoSaveTimer.Enabled = false;
            string originalName = dialogue.Name;
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.DefaultExt = ".dstar";
            dialog.InitialDirectory = this.AmericanDialogueDirectory;
            dialog.Filter = "dialogue star project files (*.dstar)|*.dstar";

            bool? dialogResult = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only true means the user confirmed a path.
            if ((dialogResult == true) && (dialogResult != null))
            {
                // The chosen path becomes the dialogue's Filename before saving, and later plain
                // saves reuse it. Save As always writes the chosen file, even when unchanged.
                dialogue.Filename = dialog.FileName;
                dialogue.DirtyManager.Dirty = true;
                SaveDialogue(dialogue, originalName);
            }
            else
            {
                m_autoSaveTimer.Enabled = true;
                filename = String.Empty;
                return false;
            }

            m_autoSaveTimer.Enabled = true;
            filename = dialogue.Filename;
            return true;
        }

        /// <summary>
        /// Returns the filenames of dialogues that were saved, in Missions order. An unsaved
        /// dialogue asks Yes/No/Cancel: Yes runs Save As, No discards its autosave copy and skips
        /// it, and Cancel stops the loop. A failed save also stops the loop, so later dialogues are
        /// neither saved nor listed.
        /// </summary>
        public List<String> SaveAll()
        {
            List<String> savedFilenames = new List<String>();
            m_autoSaveTimer.Enabled = false;
            foreach (MissionDialogue missionDialogue in this.Missions)
            {
                string filename;
                string message;
                if (missionDialogue.Filename == String.Empty)
                {
                    message = missionDialogue.Name + " has not been saved before, do you wish to pick a save location for it now?";
                    MessageBoxResult result = System.Windows.MessageBox.Show(message, "Warning", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Exclamation);
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        if (missionDialogue.Filename == String.Empty)
                        {
                            filename = String.Empty;
                            if (!SaveAsDialogue(missionDialogue, 1, true, ref filename))
                            {
                                break;
                            }
                        }
                        else
                        {
                            filename = String.Empty;
                            if (!SaveDialogue(missionDialogue, true, ref filename))
                            {
                                break;
                            }
                        }
                    }
                    else if (result == System.Windows.MessageBoxResult.Cancel)
                    {
                        break;
                    }
                    else if (result == System.Windows.MessageBoxResult.No)
                    {
                        // Choosing not to save removes the autosave copy, so the changes cannot be
                        // recovered later.
                        string autoSaveFileName = Path.Combine(AutoSaveDirectory, missionDialogue.Name + "_Temp.das");
                        if (File.Exists(autoSaveFileName))
                        {
                            File.Delete(autoSaveFileName);
                        }
                        continue;
                    }
                }
                else
                {
                    filename = String.Empty;
                    if (!SaveDialogue(missionDialogue, true, ref filename))
                    {
                        break;
                    }
                }

                // Read after the save, so a dialogue saved through Save As reports its new path.
                savedFilenames.Add(missionDialogue.Filename);
            }
            m_autoSaveTimer.Enabled = true;
            return savedFilenames;
        }

        /// <summary>
        /// Returns true whenever the file dialog was confirmed, even if no file opened. filenames
        /// lists the newly opened files and the already-open ones that were reselected, but not
        /// those skipped for being missing or not .dstar. Each new dialogue gets its own undo
        /// manager at its index and becomes the selection before its conversations and lines are
        /// registered.
        /// </summary>
        public bool OpenDialogue(out List<string> filenames)
        {
            filenames = new List<String>();
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.DefaultExt = ".dstar";
            dialog.Multiselect = true;
            dialog.Filter = "dialogue star project files (*.dstar)|*.dstar";

            bool? result = dialog.ShowDialog();
            if ((result != null) && (result == true))
            {
                foreach (String filename in dialog.FileNames)
                {
                    if (!File.Exists(filename))
                    {
                        continue;
                    }
                    // The extension check ignores case, so ".DSTAR" is accepted.
                    if (Path.GetExtension(filename).ToLower() != ".dstar")
                    {
                        continue;
                    }

                    // Matching uses exact string equality on Filename, so the same path written
                    // with different case counts as not open.
                    Model.MissionDialogue dialogue = IsFileAlreadyOpen(filename);
                    if (dialogue != null)
                    {
                        SelectedDialogue = dialogue;
                        filenames.Add(filename);
                        continue;
                    }

                    Model.MissionDialogue newDialogue = new Model.MissionDialogue(filename, m_configurations);
                    m_missions.Add(newDialogue);
                    UndoManagerObject newManager = new UndoManagerObject();
                    newManager.RegisterViewModel(newDialogue);
                    m_undoManagers.Add(newManager);
                    SelectedDialogue = newDialogue;

                    // Every loaded line and conversation is registered with the new manager, so
                    // edits to existing content can be undone.
                    foreach (Conversation convo in newDialogue.Conversations)
                    {
                        foreach (Line line in convo.Lines)
                        {
                            newManager.RegisterViewModel(line);
                        }

                        newManager.RegisterViewModel(convo);
                    }

                    filenames.Add(filename);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for a missing file, a non-.dstar file, or a file that is already open
        /// (after selecting it). True means a new dialogue was loaded, added with its own undo
        /// manager and selected.
        /// </summary>
        public bool OpenDialogue(string filename)
        {
            if (!File.Exists(filename))
            {
                return false;
            }
            if (Path.GetExtension(filename).ToLower() != ".dstar")
            {
                return false;
            }

            Model.MissionDialogue dialogue = IsFileAlreadyOpen(filename);
            if (dialogue != null)
            {
                SelectedDialogue = dialogue;

                return false;
            }

            Model.MissionDialogue newDialogue = new Model.MissionDialogue(filename, m_configurations);
            m_missions.Add(newDialogue);
            UndoManagerObject newManager = new UndoManagerObject();
            newManager.RegisterViewModel(newDialogue);
            m_undoManagers.Add(newManager);
            SelectedDialogue = newDialogue;

            foreach (Conversation convo in newDialogue.Conversations)
            {
                foreach (Line line in convo.Lines)
                {
                    newManager.RegisterViewModel(line);
                }

                newManager.RegisterViewModel(convo);
            }

            return true;
        }

        /// <summary>
        /// Writes the translation export for every non-random, non-ambient mission in the American
        /// dialogue directory whose multiplayer flag equals bMultiplayer. The output file is chosen
        /// first, then dirty dialogues are offered for saving, and the dialogue assets are synced
        /// so the exported files are current. The file always ends with a dummy label entry.
        /// </summary>
        public void ExportMissionsForTranslation(bool placeHolder, bool bMultiplayer)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Title = "Save Export File";
            dialog.DefaultExt = ".txt";
            dialog.Filter = "dialogue export files (*.txt)|*.txt";
            dialog.OverwritePrompt = true;

            bool? result = dialog.ShowDialog();
            // Only an explicit false return cancels the export.
            if (result == false)
            {
                return;
            }

            m_autoSaveTimer.Enabled = false;
            if (!PromptMultiplySave())
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            String currentDirectory = Directory.GetCurrentDirectory();
            P4.User = p4userName;
            Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
            P4.Connect();
            try
            {
                // The sync runs with the working directory set to the folder containing the export
                // root. The finally block restores it and disconnects.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Configurations.RootExportPath));
                String assetsWildCard = Path.Combine(Branch.Assets, "Dialogue\\...");
                P4.Run("sync", assetsWildCard);
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unhandled Perforce exception");
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            }

            // Read after the sync, so files fetched from the depot are included.
            String[] filenames = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar");
            // Creating the writer creates or truncates the chosen file straight away. If
            // validation later leaves nothing to export, the file is closed empty.
            TextWriter dialogueOutputFile = new StreamWriter(dialog.FileName);

            Collection<Model.MissionDialogue> dialogues = new Collection<MissionDialogue>();
            List<Model.MissionDialogue> dialoguesToExport = new List<MissionDialogue>();

            if (filenames.Length > 0)
            {
                foreach (String filename in filenames)
                {
                    // A light XML check of the file's type attribute skips random event files
                    // before the full model is loaded.
                    if (IsFilenameARandomEvent(filename))
                    {
                        continue;
                    }
                        Model.MissionDialogue mission = new Model.MissionDialogue(filename, Configurations);
                        // Ambient and random event missions are excluded even when the filename
                        // check let them through.
                        if (!mission.RandomEventMission && !mission.IsAmbient && mission.IsMultiplayer == bMultiplayer)
                        {
                            dialogues.Add(mission);
                        }
                }
                dialoguesToExport = this.ValidateExport(dialogues);

                // Empty when no mission passed validation or the user answered No to a validation
                // prompt, which abandons the whole export.
                if (dialoguesToExport.Count == 0)
                {
                    String message = "No valid mission files to export.";
                    System.Windows.MessageBox.Show(message);
                    dialogueOutputFile.Close();
                    m_autoSaveTimer.Enabled = true;
                    return;
                }
                foreach (Model.MissionDialogue missionDialogue in dialoguesToExport)
                {
                    missionDialogue.ExportForTranslation(placeHolder, dialogueOutputFile, new Dictionary<string, int>());
                }
            }

            // Also reached when the directory held no .dstar files, giving a file with only the
            // dummy entry and a reported count of 0.
            dialogueOutputFile.WriteLine("[DUMMY_DLG]");
            dialogueOutputFile.WriteLine("Dummy label.");
            dialogueOutputFile.Close();

            String success = "Successfully exported " + dialoguesToExport.Count + " mission files.";
            System.Windows.MessageBox.Show(success);
            dialogues = null;
            dialoguesToExport = null;

            m_autoSaveTimer.Enabled = true;
        }

        /// <summary>
        /// Works like ExportMissionsForTranslation but exports only the selected dialogue, always
        /// as placeholder text. Does nothing when no dialogue is selected.
        /// </summary>
        public void ExportCurrentMissionsPlaceholder()
        {
            if (SelectedDialogue == null)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Title = "Save Export File";
            dialog.DefaultExt = ".txt";
            dialog.Filter = "dialogue export files (*.txt)|*.txt";
            dialog.OverwritePrompt = true;

            bool? result = dialog.ShowDialog();
            if (result == false)
            {
                return;
            }

            m_autoSaveTimer.Enabled = false;
            if (!PromptMultiplySave())
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            // Syncs the dialogue assets just as the full export does, although the export reads
            // the selected in-memory dialogue.
            String currentDirectory = Directory.GetCurrentDirectory();
            P4.User = p4userName;
            Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
            P4.Connect();
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Configurations.RootExportPath));
                String assetsWildCard = Path.Combine(Branch.Assets, "Dialogue\\...");
                P4.Run("sync", assetsWildCard);
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unhandled Perforce exception");
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            }

            String[] filenames = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar");
            TextWriter dialogueOutputFile = new StreamWriter(dialog.FileName);

            Collection<Model.MissionDialogue> dialogues = new Collection<MissionDialogue>();
            dialogues.Add(this.SelectedDialogue);

            List<Model.MissionDialogue> dialoguesToExport = this.ValidateExport(dialogues);

            if (dialoguesToExport.Count == 0)
            {
                String message = "No valid mission files to export.";
                System.Windows.MessageBox.Show(message);
                dialogueOutputFile.Close();
                m_autoSaveTimer.Enabled = true;
                return;
            }

            foreach (Model.MissionDialogue missionDialogue in dialoguesToExport)
            {
                missionDialogue.ExportForTranslation(true, dialogueOutputFile, new Dictionary<string, int>());
            }

            dialogueOutputFile.WriteLine("[DUMMY_DLG]");
            dialogueOutputFile.WriteLine("Dummy label.");
            dialogueOutputFile.Close();

            String success = "Successfully exported " + dialoguesToExport.Count + " mission files.";
            System.Windows.MessageBox.Show(success);
            dialogues = null;
            dialoguesToExport = null;

            m_autoSaveTimer.Enabled = true;
        }

        /// <summary>
        /// Writes the dialogue, mocap and subtitle export files for singleplayer, multiplayer or
        /// both, each into its own set of three paths. The steps run in this order: save prompt,
        /// export dialog, Perforce sync and checkout into one pending changelist, load and sort the
        /// .dstar files, choose the hardware generation, write. Any exception during the Perforce
        /// phase stops the export before any file is written.
        /// </summary>
        public void ExportMissions(bool singleplayer, bool multiplayer)
        {
            if (singleplayer == false && multiplayer == false)
            {
                return;
            }

            m_autoSaveTimer.Enabled = false;
            if (!PromptMultiplySave())
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            if (!ShowExportDialog(System.Windows.Application.Current.MainWindow))
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            String currentDirectory = Directory.GetCurrentDirectory();
            P4.User = p4userName;
            Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);

            // Read after the export dialog, because the dialog may change the export root that
            // these paths are built from.
            Dictionary<ExportPath, String> exportPaths = Configurations.GetExportPaths(CurrentLanguage);

            bool bExportNoExceptionsOccurred = true;
            P4PendingChangelist changelist;
            try
            {
                P4.Connect();

                Directory.SetCurrentDirectory(Path.GetDirectoryName(Configurations.RootExportPath));
                // Syncs the American dialogue directory so the .dstar files read below are
                // current.
                P4.Run("sync", this.AmericanDialogueDirectory); 

                // Create pending change list for all our files.
                changelist = P4.CreatePendingChangelist("Automatic mission dialogue star export");

                if (singleplayer)
                {
                    // Get the latest export files.
                    P4.Run("sync", exportPaths[ExportPath.MissionDialogueExport]);
                    P4.Run("sync", exportPaths[ExportPath.MissionDialogueFilesExport]);
                    P4.Run("sync", exportPaths[ExportPath.MissionMocapExport]);

                    // Set up the export paths for checkout.
                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueExport] });

                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueFilesExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueFilesExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionDialogueFilesExport] });

                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionMocapExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionMocapExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.MissionMocapExport] });
                }
                if (multiplayer)
                {
                    P4.Run("sync", exportPaths[ExportPath.NetDialogueExport]);
                    P4.Run("sync", exportPaths[ExportPath.NetDialogueFilesExport]);
                    P4.Run("sync", exportPaths[ExportPath.NetMocapExport]);

                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueExport] });

                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueFilesExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueFilesExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetDialogueFilesExport] });

                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetMocapExport] });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetMocapExport] });
                    P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.NetMocapExport] });
                }

                // Clean up any null changelists.
                P4RecordSet recordsSet = P4.Run("changelists", "-l", "-s", "pending", "-u", P4.User, "-c", P4.Client);
                foreach (P4Record record in recordsSet.Records)
                {
                    if (record.Fields.ContainsKey("desc"))
                    {
                        String value = record.Fields["desc"];

                        if (value == "Automatic mission dialogue star export\n")
                        {
                            if (record.Fields.ContainsKey("change"))
                            {
                                P4.Run("change", "-d", record.Fields["change"]);
                            }
                        }
                    }
                }
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unhandled Perforce exception");
                bExportNoExceptionsOccurred = false;
            }
            catch (Exception ex)
            {
                Log.Log__Exception(ex, "Unhandled exception during export!");
                bExportNoExceptionsOccurred = false;
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            }

            // After a Perforce or other failure above, no export file is touched and the timer is
            // turned back on.
            if (!bExportNoExceptionsOccurred)
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            // Three lists collect mission names for the warnings in the summary. They are shared
            // between the singleplayer and multiplayer passes.
            String[] filenames = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar");
            Collection<Model.MissionDialogue> dialoguesSP = new Collection<MissionDialogue>();
            Collection<Model.MissionDialogue> dialoguesMP = new Collection<MissionDialogue>();
            List<Model.MissionDialogue> missingCharacterIDDialogues = new List<MissionDialogue>();
            List<Model.MissionDialogue> missingSPFieldDialogues = new List<MissionDialogue>();
            List<Model.MissionDialogue> missingRootDialogues = new List<MissionDialogue>();
            List<Model.MissionDialogue> missingLineDialogues = new List<MissionDialogue>();

            int numExportedSP = 0;
            int numExportedMP = 0;

            if (filenames.Length > 0)
            {
                foreach (String filename in filenames)
                {
                    if (IsFilenameARandomEvent(filename))
                    {
                        continue;
                    }
                    // Each file that passed the filename check is fully loaded and then sorted
                    // into the singleplayer or multiplayer list.
                    Model.MissionDialogue dialog = new Model.MissionDialogue(filename, Configurations);
                    // Random-event missions are never part of this export. A multiplayer file goes
                    // to the multiplayer list only when multiplayer export was chosen, and a
                    // singleplayer file to the singleplayer list only when singleplayer was.
                    if(!dialog.RandomEventMission)
                    {
                        if(dialog.IsMultiplayer && multiplayer != false)
                        {
                            dialoguesMP.Add(dialog);
                        }
                        else if(!dialog.IsMultiplayer && singleplayer)
                        {
                            dialoguesSP.Add(dialog);
                        }
                    }
                }

                // Defaults to NextGen. The game project and then each DLC project are searched for
                // the first branch whose Assets folder contains the export root. If that branch
                // has neither of the two platform targets checked below, LastGen is used. The
                // backslash added to the Assets path stops "C:\a\assets" from matching a root
                // under "C:\a\assets2".
                Hardware hardwareGeneration = Hardware.NextGen;

                IConfig gameView = ConfigFactory.CreateConfig();
                String rootPath = Path.GetFullPath(Configurations.RootExportPath);
                List<IProject> projects = new List<IProject>();
                projects.Add(gameView.Project);
                projects.AddRange(gameView.DLCProjects.Values);
                foreach (IProject project in projects)
                {
                    bool stop = false;
                    foreach (IBranch branch in project.Branches.Values)
                    {
                        String platformPath = Path.GetFullPath(branch.Assets) + "\\";
                        if (rootPath.StartsWith(platformPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if( !branch.Targets.ContainsKey(LORVIVIO.Platform.Platform.Ps3) && !branch.Targets.ContainsKey(LORVIVIO.Platform.Platform.X360) )
                            {
                                hardwareGeneration = Hardware.LastGen;
                            }
                            stop = true;
                            break;
                        }
                    }
                    if( stop )
                    {
                        break;
                    }

                }

                if (singleplayer)
                {
                    // ExportDialogueFiles closes these three writers itself.
                    TextWriter dialogueOutputFile = new StreamWriter(exportPaths[ExportPath.MissionDialogueExport]);
                    TextWriter mocapOutputFile = new StreamWriter(exportPaths[ExportPath.MissionMocapExport]);
                    TextWriter subtitleOutputFile = new StreamWriter(exportPaths[ExportPath.MissionDialogueFilesExport]);
                    numExportedSP = ExportDialogueFiles(dialoguesSP, dialogueOutputFile,
                        mocapOutputFile, subtitleOutputFile, missingCharacterIDDialogues, missingSPFieldDialogues,
                        missingRootDialogues, missingLineDialogues, false, hardwareGeneration);

                    // Shown only when there were singleplayer files but validation left none to
                    // export.
                    if (numExportedSP == 0 && dialoguesSP.Count != 0)
                    {
                        String message = "No valid singleplayer mission files to export.";
                        System.Windows.MessageBox.Show(message);
                    }
                }
                if (multiplayer)
                {
                    TextWriter dialogueOutputFile = new StreamWriter(exportPaths[ExportPath.NetDialogueExport]);
                    TextWriter mocapOutputFile = new StreamWriter(exportPaths[ExportPath.NetMocapExport]);
                    TextWriter subtitleOutputFile = new StreamWriter(exportPaths[ExportPath.NetDialogueFilesExport]);
                    numExportedMP = ExportDialogueFiles(dialoguesMP, dialogueOutputFile,
                        mocapOutputFile, subtitleOutputFile, missingCharacterIDDialogues, missingSPFieldDialogues,
                        missingRootDialogues, missingLineDialogues, true, hardwareGeneration);

                    if (numExportedMP == 0 && dialoguesMP.Count != 0)
                    {
                        String message = "No valid multiplayer mission files to export.";
                        System.Windows.MessageBox.Show(message);
                    }
                }
            }

            // Example: exporting 4 singleplayer and 2 multiplayer missions gives "Successfully
            // exported 4 singleplayer and 2 multiplayer mission files."
            String success = "Successfully exported ";
            if (singleplayer)
            {
                success += numExportedSP + " singleplayer";
            }
            if (multiplayer)
            {
                if (singleplayer)
                {
                    success += " and ";
                }
                success += numExportedMP + " multiplayer";
            }

            success += " mission files.";

            // These warning lists are filled by ExportDialogueFiles from flags and results
            // returned by each mission's Export.
            if (missingCharacterIDDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions have missing character IDs.";
                foreach (MissionDialogue missionDialogue in missingCharacterIDDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingSPFieldDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions have blank speaker or listener fields.";
                foreach (MissionDialogue missionDialogue in missingSPFieldDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingRootDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions contain conversations with blank root fields.";
                foreach (MissionDialogue missionDialogue in missingRootDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingLineDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions contain lines with blank dialogue.";
                foreach (MissionDialogue missionDialogue in missingLineDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }

            System.Windows.MessageBox.Show(success);
            dialoguesSP = null;

            m_autoSaveTimer.Enabled = true;
        }

        /// <summary>
        /// Validates the missions, then writes a subtitle block framed by "start", "end" and a
        /// blank line, followed by each mission's export into all three files. A mission is added
        /// to incompleteDialogues when its Export returns true, and to the other lists according to
        /// the flags it sets. The dummy label entries are written and all three writers are closed
        /// even when nothing was valid. Returns the number of missions exported.
        /// </summary>
        private int ExportDialogueFiles(Collection<MissionDialogue> dialogues, TextWriter dialogueFile, TextWriter mocapFile,
            TextWriter subtitleFile, List<MissionDialogue> incompleteDialogues, List<MissionDialogue> missingSPFieldDialogues,
            List<MissionDialogue> missingRootDialogues, List<MissionDialogue> missingLineDialogues, bool multiplayer, Hardware hardwareGeneration)
        {
            List<MissionDialogue> dialoguesToExport = this.ValidateExport(dialogues);

            if (dialoguesToExport.Count != 0)
            {
                subtitleFile.WriteLine("start");
                foreach (MissionDialogue missionDialogue in dialoguesToExport)
                {
                    missionDialogue.ExportSubtitleID(subtitleFile);
                }
                subtitleFile.WriteLine("end");
                subtitleFile.WriteLine("");
                foreach (MissionDialogue missionDialogue in dialoguesToExport)
                {
                    bool bMissingSPfield = false;
                    bool bMissingRoot = false;
                    bool bMissingLines = false;
                    // Each mission gets a fresh, empty animation map. The random event export
                    // instead seeds one with player entries.
                    if (missionDialogue.Export(dialogueFile, mocapFile, subtitleFile, new Dictionary<string, int>(), ref bMissingSPfield, ref bMissingRoot, ref bMissingLines, hardwareGeneration))
                    {
                        incompleteDialogues.Add(missionDialogue);
                    }
                    if (bMissingSPfield)
                    {
                        missingSPFieldDialogues.Add(missionDialogue);
                    }
                    if (bMissingRoot)
                    {
                        missingRootDialogues.Add(missionDialogue);
                    }
                    if (bMissingLines)
                    {
                        missingLineDialogues.Add(missionDialogue);
                    }
                }
            }
            // Multiplayer and singleplayer files end with different dummy labels.
            if (multiplayer)
            {
                dialogueFile.WriteLine("[DUMMY_MPDLG]");
                mocapFile.WriteLine("[DUMMY_MPMOCAP]");
                subtitleFile.WriteLine("[DUMMY_MPDLGFILE]");
            }
            else
            {
                dialogueFile.WriteLine("[DUMMY_DLG]");
                mocapFile.WriteLine("[DUMMY_MOCAP]");
                subtitleFile.WriteLine("[DUMMY_DLGFILE]");
            }

            dialogueFile.WriteLine("Dummy label.");
            dialogueFile.Close();

            mocapFile.WriteLine("Dummy label.");
            mocapFile.Close();

            subtitleFile.WriteLine("Dummy label.");
            subtitleFile.Close();

            return dialoguesToExport.Count;
        }

        /// <summary>
        /// Exports every random event mission into four files: dialogue, subtitle, mocap and
        /// identifiers, all checked out into one pending changelist. The steps match
        /// ExportMissions. In addition, per-model identifier and voice entries are written using
        /// ModelNames, and a mission using voice with no voice set is reported.
        /// </summary>
        public void ExportAllRandomMissions()
        {
            m_autoSaveTimer.Enabled = false;
            if (!PromptMultiplySave())
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            if (!ShowExportDialog(System.Windows.Application.Current.MainWindow))
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            String currentDirectory = Directory.GetCurrentDirectory();
            P4.User = p4userName;
            Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
            // Connects before the try block. The finally block below disconnects and restores the
            // working directory.
            P4.Connect();

            Dictionary<ExportPath, String> exportPaths = Configurations.GetExportPaths(CurrentLanguage);

            bool bExportNoExceptionsOccurred = true;
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Configurations.RootExportPath));
                String assetsWildCard = Path.Combine(Branch.Assets, "Dialogue\\...");
                P4.Run("sync", assetsWildCard);

                // Get the latest export files.
                P4.Run("sync", exportPaths[ExportPath.RandomDialogueExport]);
                P4.Run("sync", exportPaths[ExportPath.RandomDialogueFilesExport]);
                P4.Run("sync", exportPaths[ExportPath.RandomMocapExport]);
                P4.Run("sync", exportPaths[ExportPath.RandomIdentifiersExport]);

                // Create pending change list for all our files.
                P4PendingChangelist changelist = P4.CreatePendingChangelist("Automatic random event dialogue star export");

                // Set up the export paths for checkout.
                P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueExport] });
                P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueExport] });
                P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueExport] });

                P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueFilesExport] });
                P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueFilesExport] });
                P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomDialogueFilesExport] });

                P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomMocapExport] });
                P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomMocapExport] });
                P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomMocapExport] });

                P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomIdentifiersExport] });
                P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomIdentifiersExport] });
                P4.Run("add", new string[] { "-c", changelist.Number.ToString(), exportPaths[ExportPath.RandomIdentifiersExport] });

                // Clean up any null changelists.
                P4RecordSet recordsSet = P4.Run("changelists", "-l", "-s", "pending", "-u", P4.User, "-c", P4.Client);
                foreach (P4Record record in recordsSet.Records)
                {
                    if (record.Fields.ContainsKey("desc"))
                    {
                        String value = record.Fields["desc"];

                        if (value == "Automatic random event dialogue star export\n")
                        {
                            if (record.Fields.ContainsKey("change"))
                            {
                                P4.Run("change", "-d", record.Fields["change"]);
                            }
                        }
                    }
                }
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unhandled Perforce exception");
                bExportNoExceptionsOccurred = false;
            }
            catch (Exception ex)
            {
                Log.Log__Exception(ex, "Unhandled exception during export!");
                bExportNoExceptionsOccurred = false;
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            }

            if (!bExportNoExceptionsOccurred)
            {
                m_autoSaveTimer.Enabled = true;
                return;
            }

            String[] filenames = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar");

            List<string> incompleteRandomEvents = new List<string>();
            List<MissionDialogue> incompleteDialogues = new List<MissionDialogue>();
            List<MissionDialogue> missingSPFieldDialogues = new List<MissionDialogue>();
            List<MissionDialogue> missingRootDialogues = new List<MissionDialogue>();
            List<MissionDialogue> missingLineDialogues = new List<MissionDialogue>();

            Collection<Model.MissionDialogue> dialogues = new Collection<MissionDialogue>();
            List<MissionDialogue> dialoguesToExport = new List<MissionDialogue>();

            TextWriter mocapOutputFile;
            TextWriter subtitleOutputFile;
            TextWriter dialogueOutputFile;
            TextWriter identifierDialogueOutputFile;
            if (filenames.Length > 0)
            {
                foreach (String filename in filenames)
                {
                    // The opposite of the other exports: only files whose type attribute says
                    // random event are loaded, and the loaded model must confirm it.
                    if (!IsFilenameARandomEvent(filename))
                    {
                        continue;
                    }
                        Model.MissionDialogue dialog = new Model.MissionDialogue(filename, Configurations);
                        if (dialog.RandomEventMission)
                        {
                            dialogues.Add(dialog);
                        }
                }

                // All four writers are created, which truncates their files, before validation. So
                // an export with nothing valid still rewrites them with only their dummy entries.
                mocapOutputFile = new StreamWriter(exportPaths[ExportPath.RandomMocapExport]);
                subtitleOutputFile = new StreamWriter(exportPaths[ExportPath.RandomDialogueFilesExport]);
                dialogueOutputFile = new StreamWriter(exportPaths[ExportPath.RandomDialogueExport]);
                identifierDialogueOutputFile = new StreamWriter(exportPaths[ExportPath.RandomIdentifiersExport]);
                dialoguesToExport = this.ValidateExport(dialogues);

                // No valid random events: the four files get only their dummy labels and the
                // method returns without the summary message.
                if (dialoguesToExport.Count == 0)
                {
                    identifierDialogueOutputFile.WriteLine("[DUMMY_RANDOMIDS]");
                    identifierDialogueOutputFile.WriteLine("Dummy label.");
                    identifierDialogueOutputFile.Close();

                    dialogueOutputFile.WriteLine("[DUMMY_RANDOMDLG]");
                    dialogueOutputFile.WriteLine("Dummy label.");
                    dialogueOutputFile.Close();

                    mocapOutputFile.WriteLine("[DUMMY_RNDMOCAP]");
                    mocapOutputFile.WriteLine("Dummy label.");
                    mocapOutputFile.Close();

                    subtitleOutputFile.WriteLine("[DUMMY_RNDFILE]");
                    subtitleOutputFile.WriteLine("Dummy label.");
                    subtitleOutputFile.Close();

                    m_autoSaveTimer.Enabled = true;
                    return;
                }

                subtitleOutputFile.WriteLine("start");
                foreach (MissionDialogue missionDialogue in dialoguesToExport)
                {
                    missionDialogue.ExportSubtitleID(subtitleOutputFile);
                }
                subtitleOutputFile.WriteLine("end");
                subtitleOutputFile.WriteLine("");

                // These collections are reused for each mission and cleared at the start of its
                // iteration.
                Dictionary<string, int> animMap = new Dictionary<string, int>();
                List<string> exportedSpeakers = new List<string>();
                List<string> exportedVoices = new List<string>();
                // Same branch search as in ExportMissions to pick the hardware generation passed
                // to each Export.
                Hardware hardwareGeneration = Hardware.NextGen;
                {
                    IConfig gameView = ConfigFactory.CreateConfig();
                    String rootPath = Path.GetFullPath(Configurations.RootExportPath);
                    List<IProject> projects = new List<IProject>();
                    projects.Add(gameView.Project);
                    projects.AddRange(gameView.DLCProjects.Values);
                    foreach (IProject project in projects)
                    {
                        bool stop = false;
                        foreach (IBranch branch in project.Branches.Values)
                        {
                            String platformPath = Path.GetFullPath(branch.Assets) + "\\";
                            if (rootPath.StartsWith(platformPath, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!branch.Targets.ContainsKey(LORVIVIO.Platform.Platform.Ps3) && !branch.Targets.ContainsKey(LORVIVIO.Platform.Platform.X360))
                                {
                                    hardwareGeneration = Hardware.LastGen;
                                }
                                stop = true;
                                break;
                            }
                        }
                        if (stop)
                        {
                            break;
                        }
                    }
                }

                foreach (MissionDialogue missionDialogue in dialoguesToExport)
                {
                    animMap.Clear();
                    exportedSpeakers.Clear();
                    exportedVoices.Clear();
                    // IDs 0 to 2 are reserved for the three player entries. Other models get 3, 4
                    // and so on in order of first appearance within this mission. Example:
                    // conversations with models A, B, A give A=3 and B=4, and A is written only
                    // once.
                    animMap.Add("PLAYER_ZERO", 0);
                    animMap.Add("PLAYER_ONE", 1);
                    animMap.Add("PLAYER_TWO", 2);
                    int currentId = 3;

                    identifierDialogueOutputFile.WriteLine("");
                    identifierDialogueOutputFile.WriteLine("{" + missionDialogue.MissionName + "}");
                    identifierDialogueOutputFile.WriteLine("");
                    // Each mission's identifier block starts with its name in braces and a PRE_
                    // entry holding the mission id under the subtitle id label.
                    identifierDialogueOutputFile.WriteLine("[PRE_" + missionDialogue.MissionSubtitleId + "]");
                    identifierDialogueOutputFile.WriteLine(missionDialogue.MissionId);
                    identifierDialogueOutputFile.WriteLine("");

                    foreach (Conversation convo in missionDialogue.Conversations)
                    {
                        // Conversations whose model name is not in the enum file get no identifier
                        // entry, and their model receives no animation id here.
                        if (ModelNames.ContainsKey(convo.ModelName))
                        {
                            if (!exportedSpeakers.Contains(convo.ModelName))
                            {
                                identifierDialogueOutputFile.WriteLine("{" + convo.ModelName + "}");
                                // The label combines mission id, the model's numeric enum value
                                // and the subtitle id. Example: mission id M, value 12 and
                                // subtitle id S give "[M_12:S]", followed by the model's animation
                                // id on the next line.
                                identifierDialogueOutputFile.WriteLine("[" + missionDialogue.MissionId + "_" +
                                    ModelNames[convo.ModelName] + ":" + missionDialogue.MissionSubtitleId + "]");
                                if (!animMap.ContainsKey(convo.ModelName))
                                {
                                    animMap.Add(convo.ModelName, currentId);
                                    ++currentId;
                                }
                                identifierDialogueOutputFile.WriteLine(animMap[convo.ModelName]);
                                
                                identifierDialogueOutputFile.WriteLine("");

                                exportedSpeakers.Add(convo.ModelName);
                            }
                        }
                    }

                    foreach (Conversation convo in missionDialogue.Conversations)
                    {
                        if (ModelNames.ContainsKey(convo.ModelName))
                        {
                            // At most one voice entry per model in each mission: the first
                            // conversation for that model with a non-empty voice supplies it.
                            if (!exportedVoices.Contains(convo.ModelName) && !String.IsNullOrEmpty(convo.Voice))
                            {
                                identifierDialogueOutputFile.WriteLine("[" + missionDialogue.MissionId + "_VOICE_" +
                                    ModelNames[convo.ModelName] + ":" + missionDialogue.MissionSubtitleId + "]");
                                identifierDialogueOutputFile.WriteLine(convo.Voice);
                                identifierDialogueOutputFile.WriteLine("");

                                exportedVoices.Add(convo.ModelName);
                            }
                        }
                        // Checked for every conversation, whether or not its model is in the enum
                        // file. Each mission name is listed at most once.
                        if (String.IsNullOrEmpty(convo.Voice) && convo.UseVoice && !incompleteRandomEvents.Contains(missionDialogue.Name))
                        {
                            incompleteRandomEvents.Add(missionDialogue.Name);
                        }
                    }

                    bool bMissingSPfield = false;
                    bool bMissingRoot = false;
                    bool bMissingLines = false;

                    // Unlike the other exports, Export here gets the seeded animation map.
                    if (missionDialogue.Export(dialogueOutputFile, mocapOutputFile, subtitleOutputFile, animMap,
                        ref bMissingSPfield, ref bMissingRoot, ref bMissingLines, hardwareGeneration))
                    {
                        incompleteDialogues.Add(missionDialogue);
                    }
                    if (bMissingSPfield)
                    {
                        missingSPFieldDialogues.Add(missionDialogue);
                    }
                    if (bMissingRoot)
                    {
                        missingRootDialogues.Add(missionDialogue);
                    }
                    if (bMissingLines)
                    {
                        missingLineDialogues.Add(missionDialogue);
                    }
                }

                identifierDialogueOutputFile.WriteLine("[DUMMY_RANDOMIDS]");
                identifierDialogueOutputFile.WriteLine("Dummy label.");
                identifierDialogueOutputFile.Close();

                dialogueOutputFile.WriteLine("[DUMMY_RANDOMDLG]");
                dialogueOutputFile.WriteLine("Dummy label.");
                dialogueOutputFile.Close();

                mocapOutputFile.WriteLine("[DUMMY_RNDMOCAP]");
                mocapOutputFile.WriteLine("Dummy label.");
                mocapOutputFile.Close();

                subtitleOutputFile.WriteLine("[DUMMY_RNDFILE]");
                subtitleOutputFile.WriteLine("Dummy label.");
                subtitleOutputFile.Close();
            }

            // The count is 0 when the American dialogue directory holds no .dstar files.
            String success = "Successfully exported " + dialoguesToExport.Count + " mission files.";
            if (incompleteRandomEvents.Count > 0)
            {
                success += "\n\nWARNING: The following Missions have missing voice data.";
                foreach (string incomplete in incompleteRandomEvents)
                {
                    success += "\n" + incomplete;
                }
            }
            if (incompleteDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions have missing character IDs.";
                foreach (MissionDialogue missionDialogue in incompleteDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingSPFieldDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions have blank speaker or listener fields.";
                foreach (MissionDialogue missionDialogue in missingSPFieldDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingRootDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions contain conversations with blank root fields.";
                foreach (MissionDialogue missionDialogue in missingRootDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }
            if (missingLineDialogues.Count > 0)
            {
                success += "\n\nWARNING: The following Missions contain lines with blank dialogue.";
                foreach (MissionDialogue missionDialogue in missingLineDialogues)
                {
                    success += "\n" + missionDialogue.Name;
                }
            }

            System.Windows.MessageBox.Show(success);
            dialogues = null;
            dialoguesToExport = null;

            m_autoSaveTimer.Enabled = true;
        }

        public void ShowUnusedConversationsWindow()
        {
            ShowUnusedConversations window = new ShowUnusedConversations();
            window.ShowDialog();
        }

        /// <summary>
        /// The new conversation becomes the selection, is registered with the undo manager of its
        /// mission when that mission is open, and then gets one empty line.
        /// AddNewConversationPrivately follows the same steps but calls the mission's private
        /// variant.
        /// </summary>
        public void AddNewConversation(Model.MissionDialogue mission, int newIndex)
        {
            if (mission == null)
            {
                return;
            }

            SelectedConversation = mission.AddNewConversation(newIndex);
            int index = Missions.IndexOf(mission);
            if (index >= 0)
            {
                UndoManagers[index].RegisterViewModel(SelectedConversation);
            }

            AddNewLinePrivately(SelectedConversation, -1);
        }

        public void AddNewConversationPrivately(Model.MissionDialogue mission, int newIndex)
        {
            if (mission == null)
            {
                return;
            }

            SelectedConversation = mission.AddNewConversationPrivately(newIndex);
            int index = Missions.IndexOf(mission);
            if (index >= 0)
            {
                UndoManagers[index].RegisterViewModel(SelectedConversation);
            }

            AddNewLinePrivately(SelectedConversation, -1);
        }

        /// <summary>
        /// After removal, the conversation at the same index is selected, or the previous one if
        /// the removed conversation was last. Example: with 3 conversations, removing index 2
        /// leaves 2, so index 1 is selected. Removing index 0 of 3 selects the new index 0.
        /// </summary>
        public void RemoveConversation(Model.MissionDialogue mission, int conversationIndex)
        {
            if (mission == null)
            {
                return;
            }

            if (conversationIndex < 0 || conversationIndex > mission.Conversations.Count)
            {
                return;
            }

            mission.RemoveConversation(conversationIndex);
            if (SelectedDialogue.Conversations.Count > 0)
            {
                int newIndex = conversationIndex > mission.Conversations.Count - 1
                    ? conversationIndex - 1 : conversationIndex;
                SelectedConversation = mission.Conversations[newIndex];
            }
        }

        /// <summary>
        /// Uses the selected dialogue and its undo manager. The move and the selection change are
        /// grouped into one composite undo step. Moving a conversation to the index it already has
        /// does nothing.
        /// </summary>
        public void MoveConversation(Conversation conversation, int newIndex)
        {
            int missionIndex = m_missions.IndexOf(m_selectedDialogue);
            int conversationIndex = SelectedDialogue.Conversations.IndexOf(conversation);
            if (conversationIndex == newIndex)
            {
                return;
            }

            m_undoManagers[missionIndex].StartCompositeUndo();
            
            SelectedDialogue.MoveConversation(conversation, newIndex);
            SelectedConversation = conversation;

            m_undoManagers[missionIndex].EndCompositeUndo();
        }

        public void UnlockConversation(Conversation conversation)
        {
            conversation.Locked = false;
        }

        /// <summary>
        /// Clears Locked on every conversation of the mission. A null mission is ignored.
        /// </summary>
        public void UnlockAllConversation(MissionDialogue mission)
        {
            if (mission != null)
            {
                foreach (Conversation convo in mission.Conversations)
                {
                    convo.Locked = false;
                }
            }
        }

        /// <summary>
        /// The new line is selected and registered with the undo manager of the mission that owns
        /// the conversation, found through conversation.Mission.
        /// </summary>
        public void AddNewLine(Conversation conversation, int newIndex)
        {
            if (conversation == null)
            {
                return;
            }
            SelectedLine = conversation.AddNewLine(newIndex);

            int index = Missions.IndexOf(conversation.Mission);
            if (index >= 0)
            {
                UndoManagers[index].RegisterViewModel(SelectedLine);
            }
        }

        public void AddNewLinePrivately(Conversation conversation, int newIndex)
        {
            if (conversation == null)
            {
                return;
            }
            SelectedLine = conversation.AddNewLinePrivately(newIndex);

            int index = Missions.IndexOf(conversation.Mission);
            if (index >= 0)
            {
                UndoManagers[index].RegisterViewModel(SelectedLine);
            }
        }

        /// <summary>
        /// Removal, reordering and selection are grouped into one undo step on the selected
        /// dialogue's manager. In a random conversation the last line is moved into the gap.
        /// Example: [a,b,c,d] with b removed becomes [a,c,d], then d moves to index 1, giving
        /// [a,d,c], and d is selected.
        /// </summary>
        public void RemoveLine(Conversation conversation, int lineIndex)
        {
            if (conversation == null)
            {
                return;
            }

            if (lineIndex < 0 || lineIndex > conversation.Lines.Count)
            {
                return;
            }

            int index = m_missions.IndexOf(m_selectedDialogue);
            m_undoManagers[index].StartCompositeUndo();

            conversation.RemoveLine(lineIndex);
            if (conversation.Random && conversation.Lines.Count > 0)
            {
                conversation.MoveLine(conversation.Lines[conversation.Lines.Count - 1], Math.Min(lineIndex, conversation.Lines.Count - 1));
            }
            if (SelectedConversation.Lines.Count > 0)
            {
                // The same index is selected again, or the one before it when the removed line was
                // last.
                int newIndex = lineIndex > conversation.Lines.Count - 1
                    ? lineIndex - 1 : lineIndex;
                App.Controller.SelectedLine = conversation.Lines[newIndex];
            }

            m_undoManagers[index].EndCompositeUndo();
        }

        public void MoveLine(Line line, int newIndex)
        {
            int missionIndex = m_missions.IndexOf(m_selectedDialogue);
            int lineIndex = SelectedConversation.Lines.IndexOf(line);
            if (lineIndex == newIndex)
            {
                return;
            }

            m_undoManagers[missionIndex].StartCompositeUndo();

            SelectedConversation.MoveLine(line, newIndex);
            SelectedLine = line;

            m_undoManagers[missionIndex].EndCompositeUndo();
        }

        /// <summary>
        /// Auto generates filenames for lines in selected converation.
        /// </summary>
        public void AutoGenerateFilenamesForConversation()
        {
            int missionIndex = m_missions.IndexOf(m_selectedDialogue);
            if (SelectedConversation == null)
            {
                return;
            }

            // Passes true for overwriteUnlocked, so unlocked lines of the selected conversation
            // are regenerated as well.
            AutoGenerateFilenamesForConversations(Enumerable.Repeat(SelectedConversation, 1), true);
        }

        /// <summary>
        /// Auto generates filenames for lines in selected mission dialogue.
        /// </summary>
        public void AutoGenerateFilenamesForAllConversations()
        {
            // Passes false for overwriteUnlocked across every conversation of the selected
            // dialogue.
            AutoGenerateFilenamesForConversations(SelectedDialogue.Conversations, false);
        }

        /// <summary>
        /// Auto generates filenames for the lines in the specified conversations.
        /// </summary>
        public void AutoGenerateFilenamesForConversations(IEnumerable<Conversation> conversations, bool overwriteUnlocked)
        {
            // Needs a selected conversation even when other conversations are passed in. All
            // changes are grouped under the selected dialogue's undo manager, so the conversations
            // should belong to that dialogue.
            int missionIndex = m_missions.IndexOf(m_selectedDialogue);
            if (SelectedConversation == null)
            {
                return;
            }

            m_undoManagers[missionIndex].StartCompositeUndo();

            Collection<Line> linesToGenerate;
            foreach (Conversation conversation in conversations)
            {
                // The conversation chooses which lines need names. Their filenames are cleared
                // first, then generated together in one call.
                conversation.GetLinesThatNeedGenerating(out linesToGenerate, overwriteUnlocked);
                foreach (Line line in linesToGenerate)
                {
                    line.ResetFilename();
                }

                conversation.AutoGenerateFilenames(linesToGenerate);
            }

            m_undoManagers[missionIndex].EndCompositeUndo();
        }

        /// <summary>
        /// Syncs the configuration file again and, only if that works, loads it and copies the
        /// character data into the current Configurations. If the sync fails, a warning is shown
        /// and the loaded configuration is left as it was.
        /// </summary>
        public void ReloadConfigFile(object sender)
        {
            // Get the latest configuaration file.
            bool getLatestConfigFileSuccess = false;
            string currentDirectory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(GameView.Project.Root);
                P4.User = p4userName;
                Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
                P4.Connect();

                // fetch latest configuaration file.
                getLatestConfigFileSuccess = GetLatestConfigFile(P4);
            }
            catch (Exception e)
            {
                Log.Log__Exception(e, "Unhandled Perforce exception while trying to connect to the p4 server.");
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
                P4.Disconnect();
            }

            if (!getLatestConfigFileSuccess)
            {
                System.Windows.MessageBox.Show("Unable to reload the configuration as " +
                    "a perforce error occurred and were unable to check you have the latest configuration file.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogueConfigurations configurations = new DialogueConfigurations(ConfigPath, m_gameView);
            // Only the character list and their voices are taken from the reloaded file. The rest
            // of the loaded configuration is not applied.
            Configurations.Characters = configurations.Characters;
            Configurations.CharacterVoices = configurations.CharacterVoices;
            Configurations.RegisterCharacterChange();
            // Setting null stores the current conversation index in the history. Setting the
            // dialogue back restores it and raises PropertyChanged, so views rebind and show the
            // reloaded characters.
            LORVIVIO.Model.Dialogue.MissionDialogue tempDialogue = App.Controller.SelectedDialogue;
            App.Controller.SelectedDialogue = null;
            App.Controller.SelectedDialogue = tempDialogue;
        }

        /// <summary>
        /// Returns true only when Perforce reports the config file as opened for edit. A writable
        /// local file is taken to be opened already and is only checked with fstat. Otherwise, when
        /// checkout is true, the file is opened in a new changelist, empty changelists with this
        /// description are deleted, and fstat checks the result. A read-only file with checkout
        /// false returns false.
        /// </summary>
        public bool ComfirmConfigFileIsValidForSave(bool checkout)
        {
            bool configFileCanSave = false;
            bool hasToBeCheckedOut = false;

            if (File.Exists(this.m_configPath))
            {
                // In a Perforce workspace, files not opened for edit are normally read-only, so a
                // writable config file is treated as already opened.
                FileAttributes attributes = File.GetAttributes(m_configPath);
                if ((attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    hasToBeCheckedOut = true;
                }
            }

            string currentDirectory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(this.ConfigPath));
                P4.User = p4userName;
                Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
                P4.Connect();

                if (hasToBeCheckedOut)
                {
                    P4RecordSet recordSet = P4.Run("fstat", new string[] { this.m_configPath });
                    // Exactly one fstat record is expected. Its "action" field is "edit" when the
                    // file is opened for edit.
                    if (recordSet.Records.Length == 1)
                    {
                        P4Record record = recordSet.Records[0];
                        if (record.Fields.ContainsKey("action"))
                        {
                            if (record["action"] == "edit")
                            {
                                configFileCanSave = true;
                            }
                        }
                    }
                }
                else if (checkout)
                {
                    P4PendingChangelist changelist = P4.CreatePendingChangelist("Automatic dialogue star config file edit");
                    P4.Run("edit", new string[] { "-c", changelist.Number.ToString(), this.m_configPath });
                    P4.Run("reopen", new string[] { "-c", changelist.Number.ToString(), this.m_configPath });

                    // Clean up any null changelists.
                    P4RecordSet recordsSet = P4.Run("changelists", "-l", "-s", "pending", "-u", P4.User, "-c", P4.Client);
                    foreach (P4Record record in recordsSet.Records)
                    {
                        if (record.Fields.ContainsKey("desc"))
                        {
                            String value = record.Fields["desc"];
                            if (value == "Automatic dialogue star config file edit\n")
                            {
                                if (record.Fields.ContainsKey("change"))
                                {
                                    P4.Run("change", "-d", record.Fields["change"]);
                                }
                            }
                        }
                    }

                    P4RecordSet recordSet = P4.Run("fstat", new string[] { this.m_configPath });
                    if (recordSet.Records.Length == 1)
                    {
                        P4Record record = recordSet.Records[0];
                        if (record.Fields.ContainsKey("action"))
                        {
                            if (record["action"] == "edit")
                            {
                                configFileCanSave = true;
                            }
                        }
                    }
                }
            }
            catch (P4APIExceptions ex)
            {
                // Also restored in the finally block. A Perforce exception leaves the result
                // false.
                Directory.SetCurrentDirectory(currentDirectory);
                Log.Log__Exception(ex, "Unhandled Perforce exception while trying to connect to the p4 server.");
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            }

            return configFileCanSave;
        }

        public void SaveConfigFile()
        {
            // Asks for a checkout, so the file may be opened in Perforce before it is written.
            if (ComfirmConfigFileIsValidForSave(true))
            {
                this.Configurations.SaveConfigurations(this.ConfigPath);
            }
            else
            {
                System.Windows.MessageBox.Show("Unable to save configuration file due to it currently being in an invalid state.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool ContainsCharacterName(string characterName)
        {
            // Characters maps GUIDs to names, so this compares names in a linear scan.
            return Configurations.Characters.ContainsValue(characterName);
        }

        public void AddCharacter(string characterName)
        {
            Configurations.AddCharacter(characterName);
        }

        public void RemoveCharacter(Guid characterGuid)
        {
            Configurations.RemoveCharacter(characterGuid);
        }

        public void RenameCharacter(Guid characterGuid, string newName)
        {
            Configurations.RenameCharacter(characterGuid, newName);
        }

        public void ShowAboutDialog(object sender)
        {
            DialogueStar.View.AboutDialog about = new DialogueStar.View.AboutDialog();
            about.DataContext = ApplicationAttributes.Attributes;
            // Owner is null when sender is not a WPF Window.
            about.Owner = sender as System.Windows.Window;
            about.ShowDialog();
        }

        /// <summary>
        /// Fills the export dialog from saved user settings when present, otherwise from the
        /// defaults. A saved source or export directory is applied to this controller right away,
        /// even if the dialog is then cancelled. The paths are read after SetExportRootPath, so the
        /// dialog shows them under the current root. On OK both directories are applied and stored
        /// in the settings.
        /// </summary>
        public bool ShowExportDialog(object sender)
        {
            ExportDialog dialog = new ExportDialog(Configurations, CurrentLanguage);
            if (String.IsNullOrWhiteSpace(DialogueStar.Properties.Settings.Default.SourceDirectory))
            {
                dialog.SourceDirectory = m_americanDialogueDirectory;
            }
            else
            {
                dialog.SourceDirectory = DialogueStar.Properties.Settings.Default.SourceDirectory;
                m_americanDialogueDirectory = dialog.SourceDirectory;
            }
            
            if (String.IsNullOrWhiteSpace(DialogueStar.Properties.Settings.Default.ExportDirectory))
            {
                dialog.ExportDirectory = Configurations.GetExportRootPath();
            }
            else
            {
                dialog.ExportDirectory = DialogueStar.Properties.Settings.Default.ExportDirectory;
                this.Configurations.SetExportRootPath(dialog.ExportDirectory);
            }
            
            // All ten export paths for the current language are shown in the dialog.
            Dictionary<ExportPath, String> exportPaths = Configurations.GetExportPaths(CurrentLanguage);
            dialog.MissionDialogueExport = exportPaths[ExportPath.MissionDialogueExport];
            dialog.MissionDialogueFilesExport = exportPaths[ExportPath.MissionDialogueFilesExport];
            dialog.MissionMocapExport = exportPaths[ExportPath.MissionMocapExport];
            dialog.RandomDialogueExport = exportPaths[ExportPath.RandomDialogueExport];
            dialog.RandomDialogueFilesExport = exportPaths[ExportPath.RandomDialogueFilesExport];
            dialog.RandomMocapExport = exportPaths[ExportPath.RandomMocapExport];
            dialog.RandomIdentifiersExport = exportPaths[ExportPath.RandomIdentifiersExport];
            dialog.NetDialogueExport = exportPaths[ExportPath.NetDialogueExport];
            dialog.NetDialogueFilesExport = exportPaths[ExportPath.NetDialogueFilesExport];
            dialog.NetMocapExport = exportPaths[ExportPath.NetMocapExport];

            dialog.Owner = sender as System.Windows.Window;

            bool success = dialog.ShowDialog() == true;
            if (success)
            {
                this.m_americanDialogueDirectory = dialog.SourceDirectory;
                this.Configurations.SetExportRootPath(dialog.ExportDirectory);
                DialogueStar.Properties.Settings.Default.SourceDirectory = dialog.SourceDirectory;
                DialogueStar.Properties.Settings.Default.ExportDirectory = dialog.ExportDirectory;
                DialogueStar.Properties.Settings.Default.Save();
            }

            return success;
        }

        public void ShowCharacterReplacementDialog(object sender)
        {
            // Needs a selected dialogue with at least one conversation.
            if (SelectedDialogue == null || SelectedDialogue.Conversations.Count == 0)
            {
                return;
            }
            // A deferred query: the window gets the query itself, so each enumeration reads the
            // conversations' current lines.
            IEnumerable<Line> lines = from conversation in SelectedDialogue.Conversations
                                      from line in conversation.Lines
                                      select line;
            List<string> foundCharacters = new List<string>();
            foreach (Line line in lines)
            {
                // One entry per line, so a character appears once for every line they speak.
                foundCharacters.Add(line.CharacterName);
            }
            // The window gets a copy of the character map rather than the configuration's own
            // dictionary.
            Dictionary<Guid, string> characterDictionary = new Dictionary<Guid, string>();
            foreach (KeyValuePair<Guid, string> keyValue in Configurations.Characters)
            {
                characterDictionary.Add(keyValue.Key, keyValue.Value);
            }

            CharacterReplacement window = new CharacterReplacement(foundCharacters, characterDictionary);
            window.Lines = lines;
            window.Owner = sender as System.Windows.Window;
            window.ShowDialog();
        }

        /// <summary>
        /// Loads an autosave copy the same way OpenDialogue does, without the extension and
        /// already-open checks. The result is marked dirty with an empty Filename, so the next save
        /// asks for a location. The name comes from the autosave filename: "Mission_Temp.das"
        /// becomes "Mission".
        /// </summary>
        public void LoadAutosaveFile(String filename)
        {
            Model.MissionDialogue newDialogue = new Model.MissionDialogue(filename, m_configurations);
            m_missions.Add(newDialogue);
            UndoManagerObject newManager = new UndoManagerObject();
            newManager.RegisterViewModel(newDialogue);
            m_undoManagers.Add(newManager);
            SelectedDialogue = newDialogue;

            foreach (Conversation convo in newDialogue.Conversations)
            {
                foreach (Line line in convo.Lines)
                {
                    newManager.RegisterViewModel(line);
                }

                newManager.RegisterViewModel(convo);
            }

            newDialogue.DirtyManager.Dirty = true;
            newDialogue.Filename = String.Empty;
            String originalName = Path.GetFileNameWithoutExtension(filename);
            // The name is taken from the autosave file name with its "_Temp" suffix removed.
            if (originalName.EndsWith("_Temp"))
            {
                originalName = originalName.Substring(0, originalName.Length - "_Temp".Length);
            }
            newDialogue.Name = originalName;
            // Incrementing the counter shifts the number used in the next default "Dialogue" name.
            ++CreatedCount;
        }

        /// <summary>
        /// Shows the voice picker, then removes from the caller's dictionary every voice the user
        /// did not select. The removal happens whether the dialog returned true or false, so the
        /// caller sees the pruned dictionary either way.
        /// </summary>
        public bool ShowVoicesExportDialog(object sender, SortedDictionary<string, Collection<MissionDialogue>> DataContext)
        {
            VoicesExport Dialog = new VoicesExport();
            Dialog.DataContext = DataContext;
            Dialog.UnselectedVoices = new ObservableCollection<String>(DataContext.Keys);
            Dialog.Owner = sender as System.Windows.Window;
            bool success = Dialog.ShowDialog().Value;

            List<string> toRemove = new List<string>();
            foreach (KeyValuePair<string, Collection<MissionDialogue>> item in DataContext)
            {
                if (!Dialog.SelectedVoices.Contains(item.Key))
                {
                    toRemove.Add(item.Key);
                }
            }
            foreach (string key in toRemove)
            {
                DataContext.Remove(key);
            }

            return success;
        }

        /// <summary>
        /// Current searches the selected dialogue and Opened searches every open one, both using
        /// their in-memory state. All does the same for the open dialogues, then loads and searches
        /// each .dstar file in the American dialogue directory that is not open. Results are
        /// appended in that order.
        /// </summary>
        public List<SearchResult> FindAll(
            SearchRanges range,
            string searchField,
            SearchType searchType,
            ComparisonOptions comparisonOptions,
            SearchOptions options,
            string searchText)
        {
            List<SearchResult> overallResults = new List<SearchResult>();
            switch (range)
            {
                case SearchRanges.Current:
                    List<SearchResult> results = SelectedDialogue.FindAll(searchField, searchType, comparisonOptions, options, searchText);
                    overallResults.AddRange(results);
                    break;
                case SearchRanges.Opened:
                    foreach (MissionDialogue openDialogue in Missions)
                    {
                        results = openDialogue.FindAll(searchField, searchType, comparisonOptions, options, searchText);
                        overallResults.AddRange(results);
                    }
                    break;
                case SearchRanges.All:
                    List<string> openedDialoguesPath = new List<string>();
                    foreach (MissionDialogue openDialogue in Missions)
                    {
                        List<SearchResult> allResults = openDialogue.FindAll(searchField, searchType, comparisonOptions, options, searchText);
                        overallResults.AddRange(allResults);
                        // Paths are lowercased on both sides so the open-file check ignores case.
                        // A never-saved dialogue adds an empty string here.
                        openedDialoguesPath.Add(openDialogue.Filename.ToLower());
                    }
                    String[] filenames = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar");
                    foreach (String file in filenames)
                    {
                        if (!openedDialoguesPath.Contains(file.ToLower()))
                        {
                            // Loaded only for the search and not added to Missions.
                            MissionDialogue dialog = new MissionDialogue(file, Configurations);
                            List<SearchResult> result = dialog.FindAll(searchField, searchType, comparisonOptions, options, searchText);
                            overallResults.AddRange(result);
                            dialog = null;
                        }
                    }
                    break;
            }

            return overallResults;
        }

        public Model.MissionDialogue IsFileAlreadyOpen(string filename)
        {
            // Returns the first open dialogue whose Filename equals the argument exactly, or null.
            foreach (Model.MissionDialogue missionDialogue in m_missions)
            {
                if (missionDialogue.Filename == filename)
                {
                    return missionDialogue;
                }
            }
            return null;
        }
        #endregion // Control Methods

        #region Private Methods
        /// <summary>
        /// Returns false and hands back, through the ref argument, the first open dialogue missing
        /// a MissionId or a MissionSubtitleId. Returns true when every open dialogue has both.
        /// </summary>
        private bool CanSaveOrExport(ref Model.MissionDialogue missingDialogue)
        {
            foreach (Model.MissionDialogue dialogue in this.Missions)
            {
                if (string.IsNullOrEmpty(dialogue.MissionId) || string.IsNullOrEmpty(dialogue.MissionSubtitleId) )
                {
                    missingDialogue = dialogue;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Syncs the configuration file; true when the sync worked and the file is there.
        /// </summary>
        private bool GetLatestConfigFile(P4 p4)
        {
            try
            {
                // Only Perforce API exceptions are caught here. Others reach the caller, and both
                // callers catch Exception.
                p4.Run("sync", m_configPath);
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unable to sync the configuration file.");
                return false;
            }
            // A sync that runs without error but leaves no file on disk still counts as a failure.
            return File.Exists(m_configPath);
        }

        /// <summary>
        /// Does nothing for a null dialogue, an empty Filename, or a clean dialogue. Otherwise it
        /// puts the file into a pending changelist with a fixed description, reusing the first
        /// existing one or creating one. Empty changelists with that description are then deleted,
        /// and the dialogue is written. Perforce errors are only logged, so the local write happens
        /// either way.
        /// </summary>
        private void SaveDialogue(Model.MissionDialogue dialogue, string previousDialogueName) 
        {
            if (dialogue == null)
            {
                return;
            }
            if (dialogue.Filename == String.Empty)
            {
                return;
            }
            if (!dialogue.DirtyManager.Dirty)
            {
                return;
            }

            String currentDirectory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(this.AmericanDialogueDirectory);
                P4.User = p4userName;
                Log.Log__Message("{0} [{1}]: connect", P4.Port, P4.User);
                P4.Connect();
                int changeNumber = -1;

                P4RecordSet recordsSet = P4.Run("changelists", "-l", "-s", "pending", "-u", P4.User, "-c", P4.Client);
                foreach (P4Record record in recordsSet.Records)
                {
                    if (record.Fields.ContainsKey("desc"))
                    {
                        String value = record.Fields["desc"];

                        if (value == "Automatic dialogue star file edit\n")
                        {
                            // Only the first matching pending changelist is reused, and a "change"
                            // value that does not parse leaves -1.
                            if (changeNumber == -1)
                            {
                                Int32.TryParse(record.Fields["change"], out changeNumber);
                            }
                        }
                    }
                }

                if (changeNumber == -1)
                {
                    P4PendingChangelist changelist = P4.CreatePendingChangelist("Automatic dialogue star file edit");
                    changeNumber = changelist.Number;
                }

                // edit, reopen and add together put the file in the chosen changelist whether it
                // was unopened, opened elsewhere, or new.
                P4.Run("edit", new string[] { "-c", changeNumber.ToString(), dialogue.Filename });
                P4.Run("reopen", new string[] { "-c", changeNumber.ToString(), dialogue.Filename });
                P4.Run("add", new string[] { "-c", changeNumber.ToString(), dialogue.Filename });

                // Clean up any null changelists.
                recordsSet = P4.Run("changelists", "-l", "-s", "pending", "-u", P4.User, "-c", P4.Client);
                foreach (P4Record record in recordsSet.Records)
                {
                    if (record.Fields.ContainsKey("desc"))
                    {
                        String value = record.Fields["desc"];

                        if (value == "Automatic dialogue star file edit\n")
                        {
                            if (record.Fields.ContainsKey("change"))
                            {
                                P4.Run("change", "-d", record.Fields["change"]);
                            }
                        }
                    }
                }
            }
            catch (P4APIExceptions ex)
            {
                Log.Log__Exception(ex, "Unhandled Perforce exception");
            }
            finally
            {
                P4.Disconnect();
                Directory.SetCurrentDirectory(currentDirectory);
            } 
            // Runs after the Perforce step whether or not it succeeded.
            dialogue.SaveMissionDialogue();
            int index = m_missions.IndexOf(dialogue);
            // Undo and redo history are cleared once the dialogue is saved, so edits before the
            // save can no longer be undone.
            m_undoManagers[index].UndoStack.Clear();
            m_undoManagers[index].RedoStack.Clear();
            dialogue.DirtyManager.Dirty = false;

            // The autosave copy is named after the dialogue's name when the save began.
            String autoSaveFileName = Path.Combine(AutoSaveDirectory, previousDialogueName + "_Temp.das");
            if (File.Exists(autoSaveFileName))
            {
                File.Delete(autoSaveFileName);
            }
        }
        #endregion // Private Methods

        #region Save Dialogs
        /// <summary>
        /// Returns true to let the caller continue. That covers a clean dialogue, "No" (the
        /// autosave copy is deleted), and a "Yes" where SaveDialogue returns true. Returns false on
        /// Cancel or when the save does not go through.
        /// </summary>
        private bool PromptSingleSave(MissionDialogue dialogue)
        {
            if (!dialogue.DirtyManager.Dirty)
            {
                return true;
            }

            String message = "Save changes to " + dialogue.Name + "?";
            MessageBoxResult result = System.Windows.MessageBox.Show(message, "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                String filename = String.Empty;
                return (SaveDialogue(dialogue, true, ref filename));
            }
            else if (result == MessageBoxResult.No)
            {
                String autoSaveFileName = Path.Combine(AutoSaveDirectory, dialogue.Name + "_Temp.das");
                if (File.Exists(autoSaveFileName))
                {
                    File.Delete(autoSaveFileName);
                }
                return true;
            }
            else if (result == MessageBoxResult.Cancel)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the dirty dialogues first, then asks about each in Missions order. Cancel or a
        /// failed save stops at once and returns false, and dialogues already handled stay saved or
        /// discarded. Returns true when nothing was dirty.
        /// </summary>
        private bool PromptMultiplySave()
        {
            List<MissionDialogue> alteredFiles = new List<MissionDialogue>();
            foreach (MissionDialogue dialogue in Missions)
            {
                if (dialogue.DirtyManager.Dirty)
                {
                    alteredFiles.Add(dialogue);
                }
            }

            if (alteredFiles.Count > 0)
            {

                foreach (MissionDialogue dialogue in alteredFiles)
                {
                    String message = "Save changes to " + dialogue.Name + "?";
                    MessageBoxResult result = System.Windows.MessageBox.Show(message, "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        String filename = String.Empty;
                        if (!SaveDialogue(dialogue, true, ref filename))
                        {
                            return false;
                        }
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        String autoSaveFileName = Path.Combine(AutoSaveDirectory, dialogue.Name + "_Temp.das");
                        if (File.Exists(autoSaveFileName))
                        {
                            File.Delete(autoSaveFileName);
                        }
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion // Save Dialogs

        #region Autosave
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, and the constructor passes
        /// this on to the UI thread. Saves, closes and exports disable the timer while they prompt
        /// or write so the two do not overlap.
        /// </summary>
        private void m_autoSaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Missions.Count == 0)
            {
                return;
            }

            // Each dirty dialogue is written to "<Name>_Temp.das" in the autosave folder. Two open
            // dialogues with the same name share one file, and the one later in Missions
            // overwrites it.
            List<Model.MissionDialogue> dialogues = new List<Model.MissionDialogue>();
            foreach (Model.MissionDialogue dialogue in Missions)
            {
                if (dialogue.DirtyManager.Dirty)
                {
                    dialogues.Add(dialogue);
                }
            }
            foreach (Model.MissionDialogue dialogue in dialogues)
            {
                string filename = Path.Combine(AutoSaveDirectory, dialogue.Name + "_Temp.das");
                dialogue.SaveMissionDialogueInTemp(filename);
            }
        }
        #endregion // Autosave

        #region Exporting
        /// <summary>
        /// Returns true only when the root MissionDialogue element has a "type" attribute equal to
        /// "Random Event" exactly. Malformed XML is logged and gives false, as do a missing root or
        /// a missing attribute. Only XmlException is caught, so other load failures reach the
        /// caller.
        /// </summary>
        private bool IsFilenameARandomEvent(string filename)
        {
            XmlDocument document = new XmlDocument();
            // No resolver is set, so external resources referenced by the document are not
            // fetched.
            document.XmlResolver = null;

            try
            {
                document.Load(filename);
            }
            catch (XmlException ex)
            {
                Log.Log__Exception(ex, "Unable to open the dstar file located at " + filename);
                return false;
            }

            System.Xml.XPath.XPathNavigator nav = document.CreateNavigator();
            System.Xml.XPath.XPathNodeIterator missionIter = nav.Select(XmlMissionPath);
            if (missionIter.Count == 0)
            {
                return false;
            }

            // Current is read without MoveNext, so it is the navigator's starting node. The
            // attribute expression is absolute, so it still selects the root element's attributes.
            System.Xml.XPath.XPathNavigator mission = missionIter.Current;

            System.Xml.XPath.XPathNodeIterator attrIter = mission.Select(XmlAttributes);
            while (attrIter.MoveNext())
            {
                // Only attributes whose typed value is a string are compared.
                if (attrIter.Current.ValueType != typeof(string))
                {
                    continue;
                }

                string value = attrIter.Current.TypedValue as string;
                if (attrIter.Current.Name == TypeAttribute)
                {
                    return (value == "Random Event");
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the missions that pass IsMissionValid, in input order. For each invalid mission
        /// the errors are listed: Yes skips that mission and goes on, No abandons the whole export
        /// and returns an empty list. A null or empty input returns an empty list.
        /// </summary>
        private List<Model.MissionDialogue> ValidateExport(IEnumerable<Model.MissionDialogue> missions)
        {
            List<Model.MissionDialogue> validMissions = new List<Model.MissionDialogue>();
            if (missions == null || missions.Count() == 0)
            {
                return validMissions;
            }

            List<String> errors;
            foreach (Model.MissionDialogue mission in missions)
            {
                errors = new List<String>();
                if (!mission.IsMissionValid(ref errors))
                {
                    String message = String.Format("Unable to export the file {0} due to the following errors:\n\n", mission.Name);
                    int count = 1;
                    foreach (String error in errors)
                    {
                        message += String.Format("{0}. {1}\n", count.ToString(), error);
                        ++count;
                    }
                    message += "\nDouble you wish to continue with the export?";
                    MessageBoxResult result = System.Windows.MessageBox.Show(message, "Export Error", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (result == MessageBoxResult.No)
                    {
                        validMissions.Clear();
                        return validMissions;
                    }
                    continue;
                }
                validMissions.Add(mission);
            }

            return validMissions;
        }
        #endregion // Exporting

        #region Validation
        /// <summary>
        /// Checks the wav files in a chosen folder named after a character against the line
        /// filenames in every .dstar file of the American dialogue directory. The folder name comes
        /// from GetFileNameWithoutExtension, so any text after a dot in it is dropped before the
        /// character lookup. Syntax, mission id, numbering and existence are checked separately,
        /// and any problem opens the results window.
        /// </summary>
        public void FolderValidation()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            if (!Directory.Exists(dialog.SelectedPath))
            {
                return;
            }

            String characterName = Path.GetFileNameWithoutExtension(dialog.SelectedPath);
            if (!Configurations.DoesCharacterExist(characterName))
            {
                String message = "Unable to validate folder. " +
                    "Folder name should be equal to a valid character name.";
                System.Windows.MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only wav files directly in the folder are checked, compared by name without
            // extension.
            String[] wavFilenames = Directory.GetFiles(dialog.SelectedPath, "*.wav", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < wavFilenames.Length; ++i)
            {
                wavFilenames[i] = Path.GetFileNameWithoutExtension(wavFilenames[i]);
            }

            Directory.GetDirectories(dialog.SelectedPath);

            Dictionary<String, String> lineFilenames = new Dictionary<String, String>();

            List<String> existingLineFilenames = new List<String>();
            String[] dialogueFilenames = Directory.GetFiles(AmericanDialogueDirectory, "*.dstar");

            List<String> missionIds = new List<String>();
            foreach (String filename in dialogueFilenames)
            {
                MissionDialogue dialogue = new MissionDialogue(filename, Configurations);
                missionIds.Add(dialogue.MissionId);
                foreach (Conversation convo in dialogue.Conversations)
                {
                    // Each conversation numbers its variations from 1.
                    int variationId = 1;
                    foreach (Line line in convo.Lines)
                    {
                        // Lines whose character value is "SFX", and lines with no filename, get no
                        // expected wav.
                        if (line.Character.Value == "SFX")
                        {
                            continue;
                        }

                        string lineFilename = line.Filename;
                        if (String.IsNullOrEmpty(lineFilename))
                        {
                            continue;
                        }

                        // Random conversations append a two-digit variation to each line's
                        // filename: the first counted line gets "_01", the second "_02". In other
                        // conversations, a name not ending in a digit gets "_01", so "M_ABCD" is
                        // expected as "M_ABCD_01".
                        if (convo.Random)
                        {
                            lineFilename = lineFilename + "_" + variationId.ToString("D2");
                            ++variationId;
                        }
                        else if (!Char.IsDigit(lineFilename[lineFilename.Length - 1]))
                        {
                            lineFilename = lineFilename + "_01";
                        }

                        existingLineFilenames.Add(lineFilename);
                        // When two lines produce the same name, the first one's character is kept.
                        if (!lineFilenames.ContainsKey(lineFilename))
                        {
                            lineFilenames.Add(lineFilename, line.CharacterName);
                        }
                    }
                }
            }

            List<string> fileNamingSytaxErrors = this.CheckWavFilenameSyntax(wavFilenames);
            List<string> fileNamingSytaxWarnings = this.CheckWavFilenameSyntaxWarnings(wavFilenames, missionIds);
            List<string> fileNumberingErrors = this.CheckWavFilenameNumbers(wavFilenames);
            List<string> fileExistErrors = this.CheckWavFilenameExistence(wavFilenames, lineFilenames, characterName);

            // Passes only when all four lists, warnings included, are empty.
            if (fileNamingSytaxErrors.Count == 0 && fileNumberingErrors.Count == 0 &&
                fileExistErrors.Count == 0 && fileNamingSytaxWarnings.Count == 0)
            {
                System.Windows.MessageBox.Show("Validation passed successfully", "Validation", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            FolderValidation results = new DialogueStar.View.FolderValidation(fileNamingSytaxErrors, fileNumberingErrors, 
                fileExistErrors, fileNamingSytaxWarnings);
            results.Owner = System.Windows.Application.Current.MainWindow;
            results.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            results.ShowDialog();
        }

        /// <summary>
        /// Reports conversations that contain two SFX lines in a row, grouped by mission name and
        /// listed by root. Each conversation counts once: the scan stops at its first pair.
        /// Example: lines SFX, A, SFX, SFX raise one error at the fourth line. The report goes to a
        /// temporary .txt file opened with its default program. When the directory has no .dstar
        /// files, nothing is shown.
        /// </summary>
        public void SfxValidation()
        {
            string[] dialogueFilenames = Directory.GetFiles(AmericanDialogueDirectory, "*.dstar");
            Collection<MissionDialogue> missions = new Collection<MissionDialogue>();

            if (dialogueFilenames.Length > 0)
            {
                foreach (string filename in dialogueFilenames)
                {
                    MissionDialogue dialogue = new MissionDialogue(filename, Configurations);
                    missions.Add(dialogue);
                }

                // Mission name - hashset of roots
                Dictionary<string, HashSet<string>> results = new Dictionary<string,HashSet<string>>();

                int errorCount = 0;
                foreach (MissionDialogue dialogue in missions)
                {
                    foreach (Conversation convo in dialogue.Conversations)
                    {
                        bool foundConsecutiveSfx = false;
                        foreach (Line line in convo.Lines)
                        {
                            // Any line whose character is not the SFX identifier resets the run.
                            if (line.CharacterGuid != Configurations.SfxIdentifier)
                            {
                                foundConsecutiveSfx = false;
                                continue;
                            }

                            if (foundConsecutiveSfx)
                            {
                                HashSet<string> current;
                                if (!results.TryGetValue(dialogue.Name, out current))
                                {
                                    current = new HashSet<string>();
                                    results.Add(dialogue.Name, current);
                                }
                                current.Add(convo.Root);
                                ++errorCount;
                                break;
                            }

                            foundConsecutiveSfx = true;
                        }
                    }
                }

                if (results.Count == 0)
                {
                    String message = "No validation errors found.";
                    System.Windows.MessageBox.Show(message, "Validation", MessageBoxButton.OK);
                    return;
                }

                // Changing the extension to .txt lets Process.Start open the report with the
                // program registered for text files.
                string tempFilename = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), "txt");
                using (StreamWriter writer = new StreamWriter(tempFilename))
                {
                    writer.WriteLine("{0} validation errors discovered.", errorCount);

                    foreach (KeyValuePair<string, HashSet<string>> file in results)
                    {
                        writer.WriteLine("File: {0}; {1} Roots", file.Key, file.Value.Count);
                        foreach (string root in file.Value)
                        {
                            writer.WriteLine("Root: {0}", root);
                        }
                    }
                }
                Process.Start(tempFilename);
            }
        }
        #endregion // Validation
        
        #region Private Methods
        /// <summary>
        /// Everything from the first underscore on must be "_", four uppercase letters, "_", then
        /// two or more digits. Example: "AB12_QWER_03" passes, while "AB12_QWER_3" and
        /// "AB12_qwer_03" fail. A name with no underscore gets its own error.
        /// </summary>
        private List<string> CheckWavFilenameSyntax(string[] filenames)
        {
            List<string> errors = new List<string>();
            string pattern = @"^_([A-Z]{4})_(\d{2,})$";
            Regex expression = new Regex(pattern);
            string errorFormat = "The wav file '{0}.wav' appears to have the incorrect filename format.";

            foreach (string filename in filenames)
            {
                int index = filename.IndexOf('_');
                if (index == -1)
                {
                    errors.Add(String.Format("The wav file '{0}.wav' doesn't start with a mission id followed by a underscore.",
                        filename));
                }
                else
                {
                    if (!expression.IsMatch(filename.Substring(index)))
                    {
                        errors.Add(String.Format(errorFormat, filename));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// The text before the first underscore must be a known mission id. When that prefix is
        /// five characters long and not found, its first four characters are tried as well.
        /// Example: "ABCDE_QWER_01" raises no warning if "ABCD" is a mission id. Names with no
        /// underscore are left to the syntax check.
        /// </summary>
        private List<string> CheckWavFilenameSyntaxWarnings(string[] filenames, List<string> missionIds)
        {
            List<string> warnings = new List<string>();

            foreach (string filename in filenames)
            {
                int index = filename.IndexOf('_');
                if (index == -1)
                {
                    continue;
                }

                string missionId = filename.Substring(0, index);
                if (!missionIds.Contains(missionId))
                {
                    if (index == 5)
                    {
                        missionId = filename.Substring(0, index - 1);
                        if (!missionIds.Contains(missionId))
                        {
                            warnings.Add(String.Format("The wav file '{0}.wav' appears to start with a mission id that doesn't seem to exist.",
                            filename));
                        }
                    }
                    else
                    {
                        warnings.Add(String.Format("The wav file '{0}.wav' appears to start with a mission id that doesn't seem to exist.",
                            filename));
                    }
                }
            }

            return warnings;
        }

        /// <summary>
        /// The number is the text after the last underscore, and 1 if it is not numeric. The group
        /// key is the text between the first and last underscores. Numbers are collected per group,
        /// and each file numbered above 1 needs the number before it in its group. Example:
        /// "M_ABCD_01" and "M_ABCD_03" make 03 an error, because 02 is missing.
        /// </summary>
        private List<string> CheckWavFilenameNumbers(IEnumerable<String> filenames)
        {
            List<string> errors = new List<string>();

            string errorFormat = "The wav file '{0}.wav' appears to be in a incorrect sequence.";

            Dictionary<string, List<int>> multiId = new Dictionary<string, List<int>>();
            Dictionary<string, int> filesVariations = new Dictionary<string, int>();
            foreach (string filename in filenames)
            {
                string number = filename;
                string nameId = filename;
                int index = filename.LastIndexOf('_');
                if (index != -1)
                {
                    number = filename.Substring(index + 1);
                    nameId = filename.Substring(0, index);
                    // IndexOf returns -1 when there is no further underscore, so adding 1 gives 0
                    // and the whole remaining name becomes the key.
                    index = nameId.IndexOf('_') + 1;
                    if (index != -1)
                    {
                        nameId = nameId.Substring(index);
                    }
                }

                int value = 0;
                if (!Int32.TryParse(number, out value))
                {
                    value = 1;
                }

                List<int> multiVariations = null;
                if (!multiId.TryGetValue(nameId, out multiVariations))
                {
                    multiVariations = new List<int>();
                    multiId.Add(nameId, multiVariations);
                }

                filesVariations.Add(filename, value);
                multiId[nameId].Add(value);
            }

            foreach (string filename in filenames)
            {
                // Numbers 0 and 1, and names without a number, start a sequence and need no
                // predecessor.
                if (filesVariations[filename] <= 1)
                {
                    continue;
                }

                string nameId = filename;
                int index = filename.LastIndexOf('_');
                if (index != -1)
                {
                    nameId = filename.Substring(0, index);
                    index = nameId.IndexOf('_') + 1;
                    if (index != -1)
                    {
                        nameId = nameId.Substring(index);
                    }
                }

                if (!multiId[nameId].Contains(filesVariations[filename] - 1))
                {
                    errors.Add(String.Format(errorFormat, filename));
                }
            }

            return errors;
        }

        /// <summary>
        /// Each wav name must match an expected line filename exactly. The character recorded for
        /// that line must also equal the folder's character name, compared exactly.
        /// </summary>
        private List<string> CheckWavFilenameExistence(IEnumerable<String> filenames, Dictionary<String, String> lineFilenames, String characterName)
        {
            List<string> errors = new List<string>();

            String characterNameValue;
            foreach (string filename in filenames)
            {
                characterNameValue = null;
                if (!lineFilenames.TryGetValue(filename, out characterNameValue))
                {
                    errors.Add(String.Format("The wav file '{0}.wav' doesn't exist in any dstar file.", filename));
                    continue;
                }

                if (characterNameValue != characterName)
                {
                    errors.Add(String.Format("The wav file '{0}.wav' isn't for then character '{1}'",
                        filename, characterName));
                }
            }

            return errors;
        }
        #endregion

        /// <summary>
        /// Selects the root MissionDialogue element. Compiled once and shared by every call to
        /// IsFilenameARandomEvent.
        /// </summary>
        private static readonly System.Xml.XPath.XPathExpression XmlMissionPath = System.Xml.XPath.XPathExpression.Compile("/MissionDialogue");
        /// <summary>
        /// Selects every attribute of the root MissionDialogue element.
        /// </summary>
        private static readonly System.Xml.XPath.XPathExpression XmlAttributes = System.Xml.XPath.XPathExpression.Compile("/MissionDialogue/@*");
        /// <summary>
        /// Name of the attribute that IsFilenameARandomEvent compares with "Random Event".
        /// </summary>
        private static readonly String TypeAttribute = "type";
    } // DialogueStar.Controller {Class}
} // DialogueStar {Namespace}
