using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Export;

namespace DialogueStar
{
    public partial class Controller
    {
        #region Voices Export
        /// <summary>
        /// Gathers each conversation voice of the random-event dialogue files in the source folder,
        /// with the missions that use it. For each voice the user chooses, "&lt;voice&gt;.txt" is
        /// written into a folder the user picks, holding the translation entries of the lines of
        /// the conversations that use that voice.
        /// </summary>
        public void ExportVoices(object sender)
        {
            IEnumerable<MissionDialogue> randomEvents = Directory.GetFiles(m_americanDialogueDirectory, "*.dstar")
                .Where(IsFilenameARandomEvent)
                .Select(filename => new MissionDialogue(filename, Configurations));
            SortedDictionary<string, Collection<MissionDialogue>> voices = VoiceExporter.GetVoices(randomEvents);

            if (!ShowVoicesExportDialog(sender, voices) || voices.Count == 0)
            {
                return;
            }

            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            foreach (KeyValuePair<string, Collection<MissionDialogue>> voice in voices)
            {
                using (StreamWriter writer = new StreamWriter(Path.Combine(dialog.SelectedPath, voice.Key + ".txt")))
                {
                    VoiceExporter.ExportVoice(voice.Key, voice.Value, writer);
                }
            }
            System.Windows.MessageBox.Show("Successfully exported " + voices.Count + " voices.");
        }
        #endregion // Voices Export
    } // DialogueStar.Controller {Class}
} // DialogueStar {Namespace}
