/*
 * Lets the user pick a source folder and an export folder for one dialogue language, and shows the
 * export file paths that follow from the export folder. The caller builds the dialog with the
 * configurations and language, sets the folder and path properties, and then shows it.
 * Window_Loaded copies those values into the text boxes. Browsing for an export folder asks the
 * configurations for a fresh set of paths and fills the ten path boxes from it. Ok copies the two
 * folder text boxes back into their properties before closing, while Save and Cancel only set the
 * dialog result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.IO;

using LORVIVIO.Model.Dialogue.Config;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for ExportDialog.xaml
    /// </summary>
    public partial class ExportDialog : Window
    {
        #region Properties

        private String m_sourceDirectory;
        /// <summary>
        /// Shown in SourceDirectoryTextBox when the dialog opens; the source browse button starts
        /// there. Ok takes the text box's folder back into this property.
        /// </summary>
        public String SourceDirectory
        {
            get { return m_sourceDirectory; }
            set { m_sourceDirectory = value; }
        }
        private String m_exportDirectory;
        /// <summary>
        /// Shown in ExportDirectoryTextBox when the dialog opens; the export browse button starts
        /// there. Ok takes the text box's folder back into this property.
        /// </summary>
        public String ExportDirectory
        {
            get { return m_exportDirectory; }
            set { m_exportDirectory = value; }
        }

        private string m_missionDialogueExport;
        public string MissionDialogueExport
        {
            get { return m_missionDialogueExport; }
            set { m_missionDialogueExport = value; }
        }

        private string m_missionDialogueFilesExport;
        public string MissionDialogueFilesExport
        {
            get { return m_missionDialogueFilesExport; }
            set { m_missionDialogueFilesExport = value; }
        }

        private string m_missionMocapExport;
        public string MissionMocapExport
        {
            get { return m_missionMocapExport; }
            set { m_missionMocapExport = value; }
        }

        private string m_randomDialogueExport;
        public string RandomDialogueExport
        {
            get { return m_randomDialogueExport; }
            set { m_randomDialogueExport = value; }
        }

        private string m_randomDialogueFilesExport;
        public string RandomDialogueFilesExport
        {
            get { return m_randomDialogueFilesExport; }
            set { m_randomDialogueFilesExport = value; }
        }

        private string m_randomMocapExport;
        public string RandomMocapExport
        {
            get { return m_randomMocapExport; }
            set { m_randomMocapExport = value; }
        }

        private string m_randomIdentifiersExport;
        public string RandomIdentifiersExport
        {
            get { return m_randomIdentifiersExport; }
            set { m_randomIdentifiersExport = value; }
        }

        private string m_netDialogueExport;
        public string NetDialogueExport
        {
            get { return m_netDialogueExport; }
            set { m_netDialogueExport = value; }
        }

        private string m_netDialogueFilesExport;
        public string NetDialogueFilesExport
        {
            get { return m_netDialogueFilesExport; }
            set { m_netDialogueFilesExport = value; }
        }

        private string m_netMocapExport;
        public string NetMocapExport
        {
            get { return m_netMocapExport; }
            set { m_netMocapExport = value; }
        }

        /// <summary>
        /// Kept for the export browse, which passes it to GetExportPaths together with the chosen
        /// folder.
        /// </summary>
        private DialogueLanguage _language;
        private DialogueConfigurations _configurations;

        #endregion // Properties

        #region Constructor(s)
        public ExportDialog(DialogueConfigurations configurations, DialogueLanguage language)
        {
            InitializeComponent();
            _language = language;
            // Appends the language's ToString() to the XAML title, so each language's dialog can
            // be told apart.
            this.Title += "- " + language.ToString();

            _configurations = configurations;
        }
        #endregion // Constructor(s)

        #region Private Functions

        /// <summary>
        /// Returns the chosen path only when the dialog was confirmed, the file exists, and its
        /// extension is exactly ".txt". Otherwise it returns String.Empty. The comparison is
        /// case-sensitive, so "notes.TXT" gives String.Empty.
        /// </summary>
        private String GetNewFilename()
        {
            // Create OpenFileDialog
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default file extension
            dlg.DefaultExt = ".txt";
            dlg.Multiselect = false;
            dlg.Filter = "Text Documents (*.txt)|*.txt";
            

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            // Return the selected file name if it is an existing text file
            if (result == true)
            {
                if (File.Exists(dlg.FileName) && System.IO.Path.GetExtension(dlg.FileName) == ".txt")
                {
                    return dlg.FileName;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns String.Empty when the dialog ends in anything but OK, and the callers treat that
        /// as "keep the current folder".
        /// </summary>
        private String GetFolder(String initialPath)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // Opens the browser at the given folder. The callers pass the property value, not the
            // text box, so a second browse starts from the folder set before the dialog opened.
            dialog.SelectedPath = initialPath;
            DialogResult result = dialog.ShowDialog();
                     
            // Process folder browser dialog results
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                return dialog.SelectedPath;
            }
            return String.Empty;
        }
        #endregion // Private Functions

        #region GUI Functions
        /// <summary>
        /// The caller sets the folders and paths after construction, so they are shown once the
        /// window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // These run at load time rather than in the constructor because the caller assigns the
            // properties after construction.
            SourceDirectoryTextBox.Text = SourceDirectory;
            ExportDirectoryTextBox.Text = ExportDirectory;
            MissionDialoguePath.Text = MissionDialogueExport;
            MissionDialogueFilesPath.Text = MissionDialogueFilesExport;
            MissionMocapPath.Text = MissionMocapExport;
            RandomDialoguePath.Text = RandomDialogueExport;
            RandomDialogueFilesPath.Text = RandomDialogueFilesExport;
            RandomMocapPath.Text = RandomMocapExport;
            RandomIdentifierPath.Text = RandomIdentifiersExport;
            NetDialogueTextBox.Text = NetDialogueExport;
            NetDialogueFilesTextBox.Text = NetDialogueFilesExport;
            NetMocapTextBox.Text = NetMocapExport;
        }


        private void SourceDirectory_Click(object sender, RoutedEventArgs e)
        {
            String newPath = GetFolder(SourceDirectory);
            if (newPath != String.Empty)
            {
                SourceDirectoryTextBox.Text = newPath;
            }
        }
        
        /// <summary>
        /// Only a confirmed folder changes anything. A cancelled browse leaves both the folder box
        /// and the ten path boxes as they were.
        /// </summary>
        private void ExportDirectory_Click(object sender, RoutedEventArgs e)
        {
            String newPath = GetFolder(ExportDirectory);
            if (newPath != String.Empty)
            {
                ExportDirectoryTextBox.Text = newPath;
                // The dictionary indexer throws KeyNotFoundException if GetExportPaths leaves out
                // any of the ten ExportPath keys read below.
                Dictionary<ExportPath, String> exportPaths = _configurations.GetExportPaths(newPath, _language);
                // These boxes are overwritten whole, so any hand edits to the paths are lost once
                // a new export folder is chosen.
                MissionDialoguePath.Text = exportPaths[ExportPath.MissionDialogueExport];
                MissionDialogueFilesPath.Text = exportPaths[ExportPath.MissionDialogueFilesExport];
                MissionMocapPath.Text = exportPaths[ExportPath.MissionMocapExport];

                RandomDialoguePath.Text = exportPaths[ExportPath.RandomDialogueExport];
                RandomDialogueFilesPath.Text = exportPaths[ExportPath.RandomDialogueFilesExport];
                RandomMocapPath.Text = exportPaths[ExportPath.RandomMocapExport];
                RandomIdentifierPath.Text = exportPaths[ExportPath.RandomIdentifiersExport];

                NetDialogueTextBox.Text = exportPaths[ExportPath.NetDialogueExport];
                NetDialogueFilesTextBox.Text = exportPaths[ExportPath.NetDialogueFilesExport];
                NetMocapTextBox.Text = exportPaths[ExportPath.NetMocapExport];
            }
        }

        /// <summary>
        /// In WPF, setting DialogResult on a window shown with ShowDialog closes it and returns
        /// this value to the caller.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only the two folders are read back. The ten path properties keep what the caller
            // set, even when the export browse changed their text boxes.
            SourceDirectory = SourceDirectoryTextBox.Text;
            ExportDirectory = ExportDirectoryTextBox.Text;
            this.DialogResult = true;
        }
        
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Ok, this copies nothing back, so edits in the folder boxes are not reflected
            // in SourceDirectory or ExportDirectory.
            this.DialogResult = true;
        }
        #endregion // GUI Functions
    }
}
