using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LORVIVIO.Model.Dialogue.Export
{
    /// <summary>
    /// A conversation key that a comparison reports.
    /// </summary>
    public class KeyExtractorEventArgs : EventArgs
    {
        public KeyExtractorEventArgs(String conversationKey)
        {
            ConversationKey = conversationKey;
        }

        public String ConversationKey { get; private set; }
    } // KeyExtractorEventArgs

    /// <summary>
    /// Writes the key (root) of every conversation in a folder's dialogue files, one a line.
    /// </summary>
    public class KeyExtractor
    {
        #region Variables
        private readonly String m_keysFile;
        private readonly String m_dialogueFolder;
        #endregion // Variables

        #region Constructor(s)
        public KeyExtractor(String keysFile, String dialogueFolder)
        {
            m_keysFile = keysFile;
            m_dialogueFolder = dialogueFolder;
        }
        #endregion // Constructor(s)

        #region Public Methods
        public void Run()
        {
            IEnumerable<String> keys = Directory.GetFiles(m_dialogueFolder, "*.dstar")
                .SelectMany(file => XDocument.Load(file).Root.Elements(MissionDialogue.ConversationElement))
                .Select(conversation => (String)conversation.Attribute(MissionDialogue.RootAttribute))
                .Where(key => !String.IsNullOrEmpty(key));
            File.WriteAllLines(m_keysFile, keys);
        }
        #endregion // Public Methods
    } // KeyExtractor

    /// <summary>
    /// Compares a keys file with a script literals file (one literal a line).
    /// </summary>
    public class CompareFiles
    {
        public event EventHandler<KeyExtractorEventArgs> KeyNotFound;

        /// <summary>
        /// Raises KeyNotFound for each key of the keys file that the script literals file does
        /// not hold: a conversation that no script uses.
        /// </summary>
        public void Compare(String keysFile, String scriptLiteralsFile)
        {
            HashSet<String> literals = new HashSet<String>(File.ReadAllLines(scriptLiteralsFile).Select(literal => literal.Trim()));
            foreach (String key in File.ReadAllLines(keysFile).Where(key => !literals.Contains(key)))
            {
                if (KeyNotFound != null)
                {
                    KeyNotFound(this, new KeyExtractorEventArgs(key));
                }
            }
        }
    } // CompareFiles
} // LORVIVIO.Model.Dialogue.Export {Namespace}
