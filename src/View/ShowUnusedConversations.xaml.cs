/*
 * Finds conversation keys used in .dstar files that are missing from a script literal text file.
 * OK runs ProcessData only when all three paths are set. ProcessData ensures the output folder
 * exists, has KeyExtractor write the harvested keys to keys.txt, and has CompareFiles compare them
 * with the literal file. Each missing key raises KeyNotFound, whose handler appends it to Output.
 * The result is then written to unusedKeys.txt and shown in the Conversations box. Double-clicking
 * a text box opens a folder or file picker for it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using LORVIVIO.Model.Dialogue.Export;
using System.IO;


namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for ShowUnusedConversations.xaml
    /// </summary>
    public partial class ShowUnusedConversations : Window
    {
        public String ScriptLiteralFile { get; set; }
        public String OutputFolder { get; set; }
        public String DStarFileFolder { get; set; }
        public String Output { get; set; }

        /// <summary>
        /// True only when all three paths are non-empty. It does not check that the files or
        /// folders exist.
        /// </summary>
        public bool IsRunable
        {
            get
            {
                return (!String.IsNullOrEmpty(ScriptLiteralFile) && !String.IsNullOrEmpty(OutputFolder) && !String.IsNullOrEmpty(DStarFileFolder));
            }
        }

        public ShowUnusedConversations()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Cursor savedCursor = Cursor;
            Cursor = Cursors.Wait;
            if (!IsRunable)
            {
                // The cursor is restored before the message box appears, so the prompt is not
                // shown with a wait cursor.
                Cursor = savedCursor;
                MessageBox.Show("You must specify the script literal file and the two folders");
                return;
            }
            // Runs synchronously on the UI thread, so the window does not respond until the
            // comparison ends.
            ProcessData();
            Cursor = savedCursor;
        }

        private void SelectFolder_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Shared by both folder boxes: the box that was double-clicked receives the chosen
            // path. Cancelling leaves its text unchanged.
            TextBox text = sender as TextBox;
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            bool ok = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
            if (ok)
            {
                text.Text = dlg.SelectedPath;
            }
        }

        private void ScriptLiterals_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox text = sender as TextBox;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Text files (*.txt)|*.txt";
            if (dlg.ShowDialog() == true)
            {
                text.Text = dlg.FileName;
            }
        }

        void Compare_KeyNotFound(object sender, KeyExtractorEventArgs e)
        {
            // Adds one key per line. For example, missing keys A then B give "A", newline, "B",
            // newline.
            this.Output = this.Output + e.ConversationKey + System.Console.Out.NewLine;
        }

        private void ProcessData()
        {
            // These fixed names are placed inside OutputFolder, so each run reuses the same two
            // files.
            String HarvestedKeysFile = @"keys.txt";
            String UnusedKeysFile = @"unusedKeys.txt";
            
            HarvestedKeysFile = Path.Combine(this.OutputFolder, HarvestedKeysFile);
            UnusedKeysFile = Path.Combine(this.OutputFolder, UnusedKeysFile);
            if ( !Directory.Exists(this.OutputFolder))
            { 
                Directory.CreateDirectory(this.OutputFolder);
            }
            // Read the keys and wite out to the file.
            KeyExtractor ke = new KeyExtractor(HarvestedKeysFile, this.DStarFileFolder);
            ke.Run();

            // Figure out which extracted keys are not in the script literals file.
            this.Output = "";
            CompareFiles compare = new CompareFiles();
            // The handler is attached only for this one Compare call and detached afterwards.
            // Otherwise repeated OK clicks would add duplicate handlers and report each key
            // several times.
            compare.KeyNotFound += Compare_KeyNotFound;
            compare.Compare(HarvestedKeysFile, this.ScriptLiteralFile);
            compare.KeyNotFound -= Compare_KeyNotFound;
            Write(this.Output, UnusedKeysFile);
            this.Conversations.Text = this.Output;
        }

        private void Write(String keys, String keyFile)
        {
            // Deleted first because OpenOrCreate does not truncate: a shorter new list would
            // otherwise leave the tail of the old file behind.
            if (File.Exists(keyFile))
            {
                File.Delete(keyFile);
            }
            // FileShare.Read lets other programs read the file while it is being written.
            using (Stream stream = File.Open(keyFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                using (TextWriter tw = new StreamWriter(stream))
                {
                    tw.Write(keys);
                }
            }
        }
    }
}
