using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using LORVIVIO.Model.Dialogue.Search;

namespace LORVIVIO.Model.Dialogue
{
    /// <summary>
    /// A conversation of a mission: its root key and its lines.
    /// </summary>
    public class Conversation : ViewModelBase
    {
        #region Variables
        private readonly MissionDialogue m_mission;
        private readonly ObservableCollection<Line> m_lines = new ObservableCollection<Line>();
        private String m_root = String.Empty;
        private bool m_random;
        private bool m_locked;
        private String m_modelName = String.Empty;
        private String m_voice = String.Empty;
        private bool m_useVoice;
        #endregion // Variables

        #region Constructor(s)
        public Conversation(MissionDialogue mission)
        {
            m_mission = mission;
        }

        internal Conversation(MissionDialogue mission, String root, bool random, bool locked, String modelName, String voice, bool useVoice)
            : this(mission)
        {
            m_root = root;
            m_random = random;
            m_locked = locked;
            m_modelName = modelName;
            m_voice = voice;
            m_useVoice = useVoice;
        }
        #endregion // Constructor(s)

        #region Properties
        public MissionDialogue Mission
        {
            get { return m_mission; }
        }

        protected override MissionDialogue OwnerMission
        {
            get { return m_mission; }
        }

        public ObservableCollection<Line> Lines
        {
            get { return m_lines; }
        }

        [Searchable("Root", SearchType.Text)]
        public String Root
        {
            get { return m_root; }
            set { SetProperty(ref m_root, value ?? String.Empty); }
        }

        public bool Random
        {
            get { return m_random; }
            set { SetProperty(ref m_random, value); }
        }

        public bool Locked
        {
            get { return m_locked; }
            set { SetProperty(ref m_locked, value); }
        }

        [Searchable("Model Name", SearchType.Text)]
        public String ModelName
        {
            get { return m_modelName; }
            set { SetProperty(ref m_modelName, value ?? String.Empty); }
        }

        [Searchable("Voice", SearchType.Text)]
        public String Voice
        {
            get { return m_voice; }
            set { SetProperty(ref m_voice, value ?? String.Empty); }
        }

        public bool UseVoice
        {
            get { return m_useVoice; }
            set { SetProperty(ref m_useVoice, value); }
        }
        #endregion // Properties

        #region Public Methods
        public Line AddNewLine(int index)
        {
            return InsertItem(m_lines, index, new Line(this), true);
        }

        /// <summary>
        /// Adds a line that is neither recorded for undo nor makes the mission dirty.
        /// </summary>
        public Line AddNewLinePrivately(int index)
        {
            return InsertItem(m_lines, index, new Line(this), false);
        }

        public void RemoveLine(int index)
        {
            RemoveItem(m_lines, index);
        }

        public void MoveLine(Line line, int newIndex)
        {
            MoveItem(m_lines, line, newIndex);
        }

        /// <summary>
        /// The lines that have no filename; with overwriteUnlocked, every line of a conversation
        /// that is not locked.
        /// </summary>
        public void GetLinesThatNeedGenerating(out Collection<Line> lines, bool overwriteUnlocked)
        {
            lines = new Collection<Line>(m_lines.Where(line => String.IsNullOrEmpty(line.Filename) || (overwriteUnlocked && !m_locked)).ToList());
        }

        /// <summary>
        /// Gives each of the lines a new filename "&lt;MissionId&gt;_&lt;CODE&gt;". All lines of a
        /// random conversation share one code, the one a line not being generated already has if
        /// there is one.
        /// </summary>
        public void AutoGenerateFilenames(Collection<Line> lines)
        {
            if (lines.Count == 0)
            {
                return;
            }
            HashSet<String> usedCodes = m_mission.GetUsedCodes();
            String sharedFilename = null;
            if (m_random)
            {
                sharedFilename = m_lines.Where(line => !lines.Contains(line)).Select(line => line.Filename).FirstOrDefault(filename => !String.IsNullOrEmpty(filename))
                    ?? m_mission.CreateFilename(usedCodes);
            }
            foreach (Line line in lines)
            {
                line.Filename = sharedFilename ?? m_mission.CreateFilename(usedCodes);
            }
        }

        /// <summary>
        /// Writes "[key]" and the line's text (with placeHolder, the key itself) for each line
        /// whose key is not in keys yet, and adds the key.
        /// </summary>
        public void ExportForTranslation(bool placeHolder, TextWriter writer, Dictionary<String, int> keys)
        {
            foreach (Line line in m_lines)
            {
                String key = line.Key;
                if (keys.ContainsKey(key))
                {
                    continue;
                }
                keys.Add(key, keys.Count);
                MissionDialogue.WriteEntry(writer, key, placeHolder ? key : line.Dialogue);
            }
        }
        #endregion // Public Methods
    } // Conversation
} // LORVIVIO.Model.Dialogue {Namespace}
