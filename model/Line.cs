/*
 * Represents one spoken line, holding its character, text, filename, speaker and listener. Setters
 * turn null into empty, and Key derives the line's wav name from the filename and, in random
 * conversations, from the line's position.
 */
using System;
using System.Collections.Generic;

using LORVIVIO.Model.Dialogue.Search;

namespace LORVIVIO.Model.Dialogue
{
    /// <summary>
    /// One spoken line of a conversation.
    /// </summary>
    public class Line : ViewModelBase
    {
        #region Variables
        private readonly Conversation m_conversation;
        /// <summary>
        /// Holds both the guid and the name, so a line keeps its character's name even when the
        /// guid is not in the configuration.
        /// </summary>
        private KeyValuePair<Guid, String> m_character;
        private String m_dialogue = String.Empty;
        private String m_filename = String.Empty;
        private String m_speaker = String.Empty;
        private String m_listener = String.Empty;
        #endregion // Variables

        #region Constructor(s)
        public Line(Conversation conversation)
        {
            m_conversation = conversation;
            // Guid.Empty with an empty name marks a line with no character yet.
            m_character = new KeyValuePair<Guid, String>(Guid.Empty, String.Empty);
        }

        /// <summary>
        /// Takes the values as given, without the null-to-empty step the setters apply; the loader
        /// passes empty strings for missing attributes.
        /// </summary>
        internal Line(Conversation conversation, KeyValuePair<Guid, String> character, String dialogue, String filename, String speaker, String listener)
            : this(conversation)
        {
            m_character = character;
            m_dialogue = dialogue;
            m_filename = filename;
            m_speaker = speaker;
            m_listener = listener;
        }
        #endregion // Constructor(s)

        #region Properties
        public Conversation Conversation
        {
            get { return m_conversation; }
        }

        protected override MissionDialogue OwnerMission
        {
            get { return m_conversation.Mission; }
        }

        /// <summary>
        /// The character's guid and name, as the configuration holds them.
        /// </summary>
        public KeyValuePair<Guid, String> Character
        {
            get { return m_character; }
            set
            {
                SetProperty(ref m_character, value);
                // CharacterName and CharacterGuid have no fields of their own and only read
                // m_character, so views bound to them are told here.
                OnPropertyChanged("CharacterName");
                OnPropertyChanged("CharacterGuid");
            }
        }

        [Searchable("Character", SearchType.Text)]
        public String CharacterName
        {
            get { return m_character.Value; }
        }

        public Guid CharacterGuid
        {
            get { return m_character.Key; }
        }

        [Searchable("Dialogue", SearchType.Text)]
        public String Dialogue
        {
            get { return m_dialogue; }
            set { SetProperty(ref m_dialogue, value ?? String.Empty); }
        }

        [Searchable("Filename", SearchType.Text)]
        public String Filename
        {
            get { return m_filename; }
            set { SetProperty(ref m_filename, value ?? String.Empty); }
        }

        [Searchable("Speaker", SearchType.Text)]
        public String Speaker
        {
            get { return m_speaker; }
            set { SetProperty(ref m_speaker, value ?? String.Empty); }
        }

        [Searchable("Listener", SearchType.Text)]
        public String Listener
        {
            get { return m_listener; }
            set { SetProperty(ref m_listener, value ?? String.Empty); }
        }

        /// <summary>
        /// The wav name of the line: in a random conversation the filename and the line's number
        /// ("_01", "_02" … in line order), otherwise the filename, with "_01" added when it does
        /// not end in a digit.
        /// </summary>
        public String Key
        {
            get
            {
                if (m_conversation.Random)
                {
                    // The number comes from the line's current position, so moving or removing a
                    // line renumbers the lines after it. With filename "M1_AAAB", the third line
                    // gives "M1_AAAB_03". A line not in Lines gets index -1 and so "_00".
                    return m_filename + "_" + (m_conversation.Lines.IndexOf(this) + 1).ToString("D2");
                }
                // A filename ending in a digit is used unchanged, so "M1_7" stays "M1_7", while
                // "M1_AAAB" becomes "M1_AAAB_01". An empty filename gives just "_01".
                if (m_filename.Length > 0 && Char.IsDigit(m_filename[m_filename.Length - 1]))
                {
                    return m_filename;
                }
                return m_filename + "_01";
            }
        }
        #endregion // Properties

        #region Public Methods
        public void ResetFilename()
        {
            // Goes through the setter, so clearing counts as a property change like any other
            // edit, and AutoGenerateFilenames later treats the line as needing a name.
            Filename = String.Empty;
        }
        #endregion // Public Methods
    } // Line
} // LORVIVIO.Model.Dialogue {Namespace}
