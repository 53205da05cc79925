/*
 * Loads the dialogue configuration XML, saves it back in the same shape, and turns its export
 * settings into file paths. The constructor reads each Character element into two dictionaries
 * keyed by the same guid (names and voices). It also reads the export root and one filename per
 * ExportPath. The add and remove methods change both dictionaries together, so they keep the same
 * keys. RootExportPath resolves the stored root against the default branch's assets folder, and
 * GetExportPaths puts a language folder under it. None of the character methods raise
 * PropertyChanged; RegisterCharacterChange does that separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using LORVIVIO.Base.Collections;
using LORVIVIO.Base.Configuration;

namespace LORVIVIO.Model.Dialogue.Config
{
    /// <summary>
    /// The languages dialogue is exported in; each has its folder under the export root.
    /// </summary>
    public enum DialogueLanguage
    {
        American
    }

    /// <summary>
    /// The game text files the exports write.
    /// </summary>
    public enum ExportPath
    {
        MissionDialogueExport,
        MissionDialogueFilesExport,
        MissionMocapExport,
        RandomDialogueExport,
        RandomDialogueFilesExport,
        RandomMocapExport,
        RandomIdentifiersExport,
        NetDialogueExport,
        NetDialogueFilesExport,
        NetMocapExport
    }

    /// <summary>
    /// The dialogue configuration (Configurations.xml): the characters and their voices, the
    /// export root (relative to the default branch's assets) and each export file's name.
    /// </summary>
    public class DialogueConfigurations : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion // Events

        #region Variables
        /// <summary>
        /// Names by character guid; m_characterVoices uses the same keys, with an empty string
        /// where a character has no voice.
        /// </summary>
        private ObservableDictionary<Guid, String> m_characters = new ObservableDictionary<Guid, String>();
        private ObservableDictionary<Guid, String> m_characterVoices = new ObservableDictionary<Guid, String>();
        /// <summary>
        /// One filename per ExportPath; an ExportPath missing from the XML has no entry and gets no
        /// path from GetExportPaths.
        /// </summary>
        private readonly Dictionary<ExportPath, String> m_exportFilenames = new Dictionary<ExportPath, String>();
        /// <summary>
        /// Read once from the project config; the export root is always resolved against it.
        /// </summary>
        private readonly String m_assets;
        /// <summary>
        /// Kept as written in the XML, usually relative, and saved back unresolved.
        /// </summary>
        private String m_exportRoot;
        #endregion // Variables

        #region Constructor(s)
        /// <summary>
        /// Guid.Parse throws on a missing or malformed guid, and Enum.Parse throws on a path name
        /// that is not an ExportPath member. A repeated path attribute makes Dictionary.Add throw,
        /// so a bad file fails the whole load.
        /// </summary>
        public DialogueConfigurations(String path, IConfig config)
        {
            m_assets = config.Project.DefaultBranch.Assets;
            XElement root = XDocument.Load(path).Root;
            foreach (XElement character in root.Element("Characters").Elements("Character"))
            {
                Guid guid = Guid.Parse((String)character.Attribute("guid"));
                m_characters.Add(guid, (String)character.Attribute("name"));
                // A missing voice is stored as empty rather than left out, so each character guid
                // also has a voice entry.
                m_characterVoices.Add(guid, (String)character.Attribute("voice") ?? String.Empty);
            }
            XElement export = root.Element("Export");
            m_exportRoot = (String)export.Attribute("root");
            foreach (XElement file in export.Elements("File"))
            {
                m_exportFilenames.Add((ExportPath)Enum.Parse(typeof(ExportPath), (String)file.Attribute("path")), (String)file.Attribute("filename"));
            }
        }
        #endregion // Constructor(s)

        #region Properties
        public ObservableDictionary<Guid, String> Characters
        {
            get { return m_characters; }
            // The setter swaps the dictionary without notifying; call RegisterCharacterChange
            // afterward so bound views see the new one.
            set { m_characters = value; }
        }

        public ObservableDictionary<Guid, String> CharacterVoices
        {
            get { return m_characterVoices; }
            set { m_characterVoices = value; }
        }

        /// <summary>
        /// The guid of the character named SFX, Guid.Empty when there is none.
        /// </summary>
        public Guid SfxIdentifier
        {
            get { return m_characters.FirstOrDefault(pair => pair.Value == "SFX").Key; }
        }

        public String RootExportPath
        {
            // Path.Combine discards m_assets when the root is absolute, and GetFullPath resolves
            // "..". For example, assets "proj/assets" with root "../text" gives the full path of
            // "proj/text".
            get { return Path.GetFullPath(Path.Combine(m_assets, m_exportRoot)); }
        }
        #endregion // Properties

        #region Public Methods
        public void AddCharacter(String name)
        {
            // A fresh guid is added to both dictionaries so voices stay keyed like names; the new
            // voice starts empty.
            Guid guid = Guid.NewGuid();
            m_characters.Add(guid, name);
            m_characterVoices.Add(guid, String.Empty);
        }

        public void RemoveCharacter(Guid guid)
        {
            m_characters.Remove(guid);
            m_characterVoices.Remove(guid);
        }

        public void RenameCharacter(Guid guid, String name)
        {
            // Only the name changes; the guid, and so the lines that point at it, stay the same.
            m_characters[guid] = name;
        }

        public bool DoesCharacterExist(String name)
        {
            return m_characters.ContainsValue(name);
        }

        /// <summary>
        /// Tells the views bound to the characters that they were replaced or changed.
        /// </summary>
        public void RegisterCharacterChange()
        {
            OnPropertyChanged("Characters");
            OnPropertyChanged("CharacterVoices");
        }

        public String GetExportRootPath()
        {
            return RootExportPath;
        }

        public void SetExportRootPath(String path)
        {
            // Takes effect on the next RootExportPath read and is written to disk only by
            // SaveConfigurations.
            m_exportRoot = path;
        }

        public Dictionary<ExportPath, String> GetExportPaths(DialogueLanguage language)
        {
            return GetExportPaths(RootExportPath, language);
        }

        /// <summary>
        /// root/&lt;language&gt;/&lt;file name&gt; for every export file. The language folder is
        /// made when it is missing, so the exports can write into it.
        /// </summary>
        public Dictionary<ExportPath, String> GetExportPaths(String root, DialogueLanguage language)
        {
            // CreateDirectory returns the existing folder when it is already there, so calling
            // this repeatedly is harmless. For root "out" and American, every file lands in
            // "out/American".
            String folder = Directory.CreateDirectory(Path.Combine(root, language.ToString())).FullName;
            return m_exportFilenames.ToDictionary(file => file.Key, file => Path.Combine(folder, file.Value));
        }

        public void SaveConfigurations(String path)
        {
            // Writes the same element and attribute names the constructor reads. The path
            // attribute is the ExportPath member name, so Enum.Parse reads it back.
            new XDocument(new XElement("Configurations",
                new XElement("Characters", m_characters.Select(pair => new XElement("Character",
                    new XAttribute("guid", pair.Key),
                    new XAttribute("name", pair.Value),
                    new XAttribute("voice", m_characterVoices.ContainsKey(pair.Key) ? m_characterVoices[pair.Key] : String.Empty)))),
                new XElement("Export", new XAttribute("root", m_exportRoot),
                    m_exportFilenames.Select(file => new XElement("File", new XAttribute("path", file.Key), new XAttribute("filename", file.Value))))))
                .Save(path);
        }
        #endregion // Public Methods
    } // DialogueConfigurations
} // LORVIVIO.Model.Dialogue.Config {Namespace}
