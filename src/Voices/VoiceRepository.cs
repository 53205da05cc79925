using System;
using System.Collections.Generic;
using System.Speech.Synthesis;

namespace LORVIVIO.Model.Dialogue.Voices
{
    /// <summary>
    /// The names of the speech voices installed on this machine, and the default one.
    /// </summary>
    public class VoiceRepository : List<String>
    {
        #region Constructor(s)
        public VoiceRepository()
        {
            using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
            {
                foreach (InstalledVoice voice in synthesizer.GetInstalledVoices())
                {
                    Add(voice.VoiceInfo.Name);
                }
                DefaultVoiceName = synthesizer.Voice.Name;
            }
        }
        #endregion // Constructor(s)

        #region Properties
        public String DefaultVoiceName { get; private set; }
        #endregion // Properties
    } // VoiceRepository
} // LORVIVIO.Model.Dialogue.Voices {Namespace}
