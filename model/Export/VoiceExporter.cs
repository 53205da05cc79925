using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace LORVIVIO.Model.Dialogue.Export
{
    /// <summary>
    /// Gathers conversation voices and writes the lines spoken in a voice.
    /// </summary>
    public static class VoiceExporter
    {
        /// <summary>
        /// Each conversation voice of the missions, with the missions that use it.
        /// </summary>
        public static SortedDictionary<String, Collection<MissionDialogue>> GetVoices(IEnumerable<MissionDialogue> missions)
        {
            SortedDictionary<String, Collection<MissionDialogue>> voices = new SortedDictionary<String, Collection<MissionDialogue>>();
            foreach (MissionDialogue mission in missions)
            {
                foreach (String voice in mission.Conversations.Select(conversation => conversation.Voice).Where(voice => voice.Length > 0).Distinct())
                {
                    if (!voices.ContainsKey(voice))
                    {
                        voices.Add(voice, new Collection<MissionDialogue>());
                    }
                    voices[voice].Add(mission);
                }
            }
            return voices;
        }

        /// <summary>
        /// Writes the translation entries of the lines of the conversations that use the voice.
        /// </summary>
        public static void ExportVoice(String voice, IEnumerable<MissionDialogue> missions, TextWriter writer)
        {
            Dictionary<String, int> keys = new Dictionary<String, int>();
            foreach (Conversation conversation in missions.SelectMany(mission => mission.Conversations).Where(conversation => conversation.Voice == voice))
            {
                conversation.ExportForTranslation(false, writer, keys);
            }
        }
    } // VoiceExporter
} // LORVIVIO.Model.Dialogue.Export {Namespace}
