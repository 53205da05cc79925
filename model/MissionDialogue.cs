using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using LORVIVIO.Model.Dialogue.Config;
using LORVIVIO.Model.Dialogue.Search;
using LORVIVIO.Platform;

namespace LORVIVIO.Model.Dialogue
{
    /// <summary>
    /// A mission's dialogue: its conversations and their lines, as held in a .dstar file.
    /// </summary>
    public class MissionDialogue : ViewModelBase
    {
        #region Constants
        public const String MissionType = "Mission";
        public const String RandomEventType = "Random Event";
        public const String AmbientType = "Ambient";

        /// <summary>
        /// The mission types a user picks from.
        /// </summary>
        public static readonly String[] MissionTypes = { MissionType, RandomEventType, AmbientType };

        internal const String ConversationElement = "Conversation";
        internal const String RootAttribute = "root";
        #endregion // Constants

        #region Variables
        private readonly DialogueConfigurations m_configurations;
        private readonly ObservableCollection<Conversation> m_conversations = new ObservableCollection<Conversation>();
        private readonly DirtyManager m_dirtyManager = new DirtyManager();
        private String m_name = String.Empty;
        private String m_missionName = String.Empty;
        private String m_missionId = String.Empty;
        private String m_missionSubtitleId = String.Empty;
        private String m_type = MissionType;
        private bool m_isMultiplayer;
        private String m_filename = String.Empty;
        #endregion // Variables

        #region Constructor(s)
        /// <summary>
        /// A new mission that has never been saved.
        /// </summary>
        public MissionDialogue(String name, String missionName, DialogueConfigurations configurations)
        {
            m_configurations = configurations;
            m_name = name;
            m_missionName = missionName;
        }

        /// <summary>
        /// Loads a dialogue file (.dstar, or an autosave .das), named after the file. A line's
        /// character is looked up in the configuration by guid, then by name; one found by neither
        /// keeps what the file says.
        /// </summary>
        public MissionDialogue(String filename, DialogueConfigurations configurations)
        {
            m_configurations = configurations;
            m_filename = filename;
            XElement root = XDocument.Load(filename).Root;
            m_name = Path.GetFileNameWithoutExtension(filename);
            m_missionName = (String)root.Attribute("missionName") ?? String.Empty;
            m_missionId = (String)root.Attribute("missionId") ?? String.Empty;
            m_missionSubtitleId = (String)root.Attribute("subtitleId") ?? String.Empty;
            m_type = (String)root.Attribute("type") ?? MissionType;
            m_isMultiplayer = (bool?)root.Attribute("multiplayer") ?? false;
            foreach (XElement conversationElement in root.Elements(ConversationElement))
            {
                Conversation conversation = new Conversation(this, (String)conversationElement.Attribute(RootAttribute) ?? String.Empty,
                    (bool?)conversationElement.Attribute("random") ?? false, (bool?)conversationElement.Attribute("locked") ?? false,
                    (String)conversationElement.Attribute("modelName") ?? String.Empty, (String)conversationElement.Attribute("voice") ?? String.Empty,
                    (bool?)conversationElement.Attribute("useVoice") ?? false);
                foreach (XElement lineElement in conversationElement.Elements("Line"))
                {
                    Guid guid;
                    Guid.TryParse((String)lineElement.Attribute("character"), out guid);
                    String characterName = (String)lineElement.Attribute("characterName") ?? String.Empty;
                    if (configurations.Characters.ContainsKey(guid))
                    {
                        characterName = configurations.Characters[guid];
                    }
                    else
                    {
                        foreach (KeyValuePair<Guid, String> character in configurations.Characters.Where(pair => pair.Value == characterName))
                        {
                            guid = character.Key;
                        }
                    }
                    conversation.Lines.Add(new Line(conversation, new KeyValuePair<Guid, String>(guid, characterName),
                        (String)lineElement.Attribute("dialogue") ?? String.Empty, (String)lineElement.Attribute("filename") ?? String.Empty,
                        (String)lineElement.Attribute("speaker") ?? String.Empty, (String)lineElement.Attribute("listener") ?? String.Empty));
                }
                m_conversations.Add(conversation);
            }
        }
        #endregion // Constructor(s)

        #region Properties
        protected override MissionDialogue OwnerMission
        {
            get { return this; }
        }

        public DialogueConfigurations Configurations
        {
            get { return m_configurations; }
        }

        public DirtyManager DirtyManager
        {
            get { return m_dirtyManager; }
        }

        public ObservableCollection<Conversation> Conversations
        {
            get { return m_conversations; }
        }

        [Searchable("Dialogue Name", SearchType.Text)]
        public String Name
        {
            get { return m_name; }
            set { SetProperty(ref m_name, value ?? String.Empty); }
        }

        [Searchable("Mission Name", SearchType.Text)]
        public String MissionName
        {
            get { return m_missionName; }
            set { SetProperty(ref m_missionName, value ?? String.Empty); }
        }

        [Searchable("Mission Id", SearchType.Text)]
        public String MissionId
        {
            get { return m_missionId; }
            set { SetProperty(ref m_missionId, value ?? String.Empty); }
        }

        [Searchable("Subtitle Id", SearchType.Text)]
        public String MissionSubtitleId
        {
            get { return m_missionSubtitleId; }
            set { SetProperty(ref m_missionSubtitleId, value ?? String.Empty); }
        }

        /// <summary>
        /// One of MissionTypes.
        /// </summary>
        [Searchable("Mission Type", SearchType.Text)]
        public String Type
        {
            get { return m_type; }
            set
            {
                SetProperty(ref m_type, value);
                OnPropertyChanged("RandomEventMission");
                OnPropertyChanged("IsAmbient");
            }
        }

        public bool RandomEventMission
        {
            get { return m_type == RandomEventType; }
        }

        public bool IsAmbient
        {
            get { return m_type == AmbientType; }
        }

        public bool IsMultiplayer
        {
            get { return m_isMultiplayer; }
            set { SetProperty(ref m_isMultiplayer, value); }
        }

        /// <summary>
        /// Where the dialogue is saved; empty for one never saved. Not an edit of the dialogue,
        /// but a new path renames the dialogue after its file, and that is one.
        /// </summary>
        public String Filename
        {
            get { return m_filename; }
            set
            {
                m_filename = value;
                OnPropertyChanged("Filename");
                if (!String.IsNullOrEmpty(value))
                {
                    Name = Path.GetFileNameWithoutExtension(value);
                }
            }
        }
        #endregion // Properties

        #region Public Methods
        /// <summary>
        /// Adds to errors, one message each, what makes the mission unfit to save or export: an
        /// empty mission id or subtitle id, a root that two conversations use (blank roots are
        /// an export warning instead).
        /// </summary>
        public bool IsMissionValid(ref List<String> errors)
        {
            int count = errors.Count;
            if (String.IsNullOrEmpty(m_missionId))
            {
                errors.Add("The mission id is empty.");
            }
            if (String.IsNullOrEmpty(m_missionSubtitleId))
            {
                errors.Add("The mission subtitle id is empty.");
            }
            foreach (IGrouping<String, Conversation> root in m_conversations.Where(conversation => conversation.Root.Length > 0).GroupBy(conversation => conversation.Root).Where(group => group.Count() > 1))
            {
                errors.Add(String.Format("The conversation root '{0}' is used by {1} conversations.", root.Key, root.Count()));
            }
            return errors.Count == count;
        }

        public Conversation AddNewConversation(int index)
        {
            return InsertItem(m_conversations, index, new Conversation(this), true);
        }

        /// <summary>
        /// Adds a conversation that is neither recorded for undo nor makes the mission dirty.
        /// </summary>
        public Conversation AddNewConversationPrivately(int index)
        {
            return InsertItem(m_conversations, index, new Conversation(this), false);
        }

        public void RemoveConversation(int index)
        {
            RemoveItem(m_conversations, index);
        }

        public void MoveConversation(Conversation conversation, int newIndex)
        {
            MoveItem(m_conversations, conversation, newIndex);
        }

        /// <summary>
        /// The names of the characters that lines use and the configuration does not hold.
        /// </summary>
        public List<String> GetMissingCharacterNames()
        {
            return AllLines().Where(line => line.CharacterName.Length > 0 && !m_configurations.Characters.ContainsKey(line.CharacterGuid))
                .Select(line => line.CharacterName).Distinct().ToList();
        }

        /// <summary>
        /// Points the lines of a missing character at the configuration's character of that name.
        /// </summary>
        public void ReconnectCharacter(String characterName)
        {
            KeyValuePair<Guid, String> character = m_configurations.Characters.First(pair => pair.Value == characterName);
            foreach (Line line in AllLines().Where(line => line.CharacterName == characterName && !m_configurations.Characters.ContainsKey(line.CharacterGuid)))
            {
                line.Character = character;
            }
        }

        public void SaveMissionDialogue()
        {
            Write(m_filename);
        }

        /// <summary>
        /// Writes a copy; Filename and the dirty state stay as they are.
        /// </summary>
        public void SaveMissionDialogueInTemp(String filename)
        {
            Write(filename);
        }
        #endregion // Public Methods

        #region Export
        public void ExportSubtitleID(TextWriter writer)
        {
            writer.WriteLine(m_missionSubtitleId);
        }

        /// <summary>
        /// Writes the mission's entries: each line's text to the dialogue file, each conversation's
        /// line keys, speakers and listeners to the subtitle file and, for NextGen, each line's
        /// anim id to the mocap file. Returns true when a line's character is not in the
        /// configuration; the flags tell of blank speakers or listeners, roots and texts.
        /// </summary>
        public bool Export(TextWriter dialogueFile, TextWriter mocapFile, TextWriter subtitleFile, Dictionary<String, int> animMap,
            ref bool missingSpeakerOrListener, ref bool missingRoot, ref bool missingLines, Hardware hardware)
        {
            bool missingCharacter = false;
            String header = "{" + m_missionName + "}";
            dialogueFile.WriteLine(header);
            mocapFile.WriteLine(header);
            subtitleFile.WriteLine(header);
            foreach (Conversation conversation in m_conversations)
            {
                missingRoot |= String.IsNullOrWhiteSpace(conversation.Root);
                List<String> lineFiles = new List<String>();
                foreach (Line line in conversation.Lines)
                {
                    missingCharacter |= !m_configurations.Characters.ContainsKey(line.CharacterGuid);
                    missingSpeakerOrListener |= String.IsNullOrWhiteSpace(line.Speaker) || String.IsNullOrWhiteSpace(line.Listener);
                    missingLines |= String.IsNullOrWhiteSpace(line.Dialogue);

                    String key = line.Key + ":" + m_missionSubtitleId;
                    WriteEntry(dialogueFile, key, line.Dialogue);
                    if (hardware == Hardware.NextGen)
                    {
                        int animId;
                        WriteEntry(mocapFile, key, animMap.TryGetValue(conversation.ModelName, out animId) ? animId : -1);
                    }
                    lineFiles.Add(line.Key + "," + line.Speaker + "," + line.Listener);
                }
                WriteEntry(subtitleFile, conversation.Root + ":" + m_missionSubtitleId, String.Join(";", lineFiles));
            }
            return missingCharacter;
        }

        public void ExportForTranslation(bool placeHolder, TextWriter writer, Dictionary<String, int> keys)
        {
            foreach (Conversation conversation in m_conversations)
            {
                conversation.ExportForTranslation(placeHolder, writer, keys);
            }
        }

        /// <summary>
        /// One game text entry: "[key]", the value, a blank line.
        /// </summary>
        internal static void WriteEntry(TextWriter writer, String key, Object value)
        {
            writer.WriteLine("[" + key + "]");
            writer.WriteLine(value);
            writer.WriteLine();
        }
        #endregion // Export

        #region Search
        /// <summary>
        /// Every value of the searchable field named field, on the mission, its conversations and
        /// their lines, that matches the text.
        /// </summary>
        public List<SearchResult> FindAll(String field, SearchType searchType, ComparisonOptions comparison, SearchOptions options, String text)
        {
            List<SearchResult> results = new List<SearchResult>();
            Find(this, null, null, field, comparison, options, text, results);
            foreach (Conversation conversation in m_conversations)
            {
                Find(conversation, conversation, null, field, comparison, options, text, results);
                foreach (Line line in conversation.Lines)
                {
                    Find(line, conversation, line, field, comparison, options, text, results);
                }
            }
            return results;
        }

        private void Find(Object item, Conversation conversation, Line line, String field, ComparisonOptions comparison, SearchOptions options, String text, List<SearchResult> results)
        {
            foreach (PropertyInfo property in item.GetType().GetProperties())
            {
                SearchableAttribute searchable = (SearchableAttribute)Attribute.GetCustomAttribute(property, typeof(SearchableAttribute));
                if (searchable == null || searchable.Name != field)
                {
                    continue;
                }
                String value = Convert.ToString(property.GetValue(item, null));
                if (SearchComparison.IsMatch(value, comparison, options, text))
                {
                    results.Add(new SearchResult(m_name, conversation == null ? String.Empty : conversation.Root,
                        line == null ? 0 : conversation.Lines.IndexOf(line) + 1, field, value));
                }
            }
        }
        #endregion // Search

        #region Internal Methods
        /// <summary>
        /// Every part of every line filename, split at its underscores: a code is in use when it
        /// is one of them.
        /// </summary>
        internal HashSet<String> GetUsedCodes()
        {
            return new HashSet<String>(AllLines().SelectMany(line => line.Filename.Split('_')));
        }

        /// <summary>
        /// "&lt;MissionId&gt;_&lt;CODE&gt;" with the first four-letter code (AAAA, AAAB …) not in
        /// use, which is then taken.
        /// </summary>
        internal String CreateFilename(HashSet<String> usedCodes)
        {
            for (int number = 0; ; ++number)
            {
                char[] code = new char[4];
                for (int i = 3, rest = number; i >= 0; --i, rest /= 26)
                {
                    code[i] = (char)('A' + rest % 26);
                }
                String candidate = new String(code);
                if (usedCodes.Add(candidate))
                {
                    return m_missionId + "_" + candidate;
                }
            }
        }
        #endregion // Internal Methods

        #region Private Methods
        private IEnumerable<Line> AllLines()
        {
            return m_conversations.SelectMany(conversation => conversation.Lines);
        }

        private void Write(String filename)
        {
            XElement root = new XElement("MissionDialogue",
                new XAttribute("name", m_name),
                new XAttribute("missionName", m_missionName),
                new XAttribute("missionId", m_missionId),
                new XAttribute("subtitleId", m_missionSubtitleId),
                new XAttribute("type", m_type),
                new XAttribute("multiplayer", m_isMultiplayer),
                m_conversations.Select(conversation => new XElement(ConversationElement,
                    new XAttribute(RootAttribute, conversation.Root),
                    new XAttribute("random", conversation.Random),
                    new XAttribute("locked", conversation.Locked),
                    new XAttribute("modelName", conversation.ModelName),
                    new XAttribute("voice", conversation.Voice),
                    new XAttribute("useVoice", conversation.UseVoice),
                    conversation.Lines.Select(line => new XElement("Line",
                        new XAttribute("character", line.CharacterGuid),
                        new XAttribute("characterName", line.CharacterName),
                        new XAttribute("dialogue", line.Dialogue),
                        new XAttribute("filename", line.Filename),
                        new XAttribute("speaker", line.Speaker),
                        new XAttribute("listener", line.Listener))))));
            new XDocument(root).Save(filename);
        }
        #endregion // Private Methods
    } // MissionDialogue
} // LORVIVIO.Model.Dialogue {Namespace}
