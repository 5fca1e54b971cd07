using System.Collections.Generic;

namespace MynaData
{
    /// <summary>
    /// Fields that are missing from the data file keep their default values.
    /// </summary>
    public class Config
    {
        /* Not all these elements are found in the real data file per instance */
        public List<string> languages;
        public string default_language;
        public bool beep_during_recording;
        public string file_generated_extension;
        public bool audio_only;
    }
}
