/*
 * Settings for one recording: device, format, microphone level, file name, voice activation
 * threshold, a bit mask of enabled filter types and an optional controller, plus a text dump of
 * them all. Voice activation counts as active only when it is enabled and the threshold is set and
 * above zero.
 */
using System.Text;

namespace MynaRecorder.Core
{
    public class RecordingProperties
    {
        public RecordingProperties(bool defaultcontroller)
        {
            // Without the flag, Controller stays null until a caller sets it.
            if (defaultcontroller) Controller = new DefaultRecordingController();
        }

        public int Channels { get; set; } = 1;
        /// <summary>
        /// Bit mask tested against FilterType values cast to uint.
        /// </summary>
        public uint Filters { get; set; }
        public string DeviceName { get; set; }
        public bool VAEnabled { get; set; }
        public double? RecordingThreshold { get; set; }
        public int SampleRate { get; set; }
        public int MicLevel { get; set; }
        public int MaxRecordingTime { get; set; }

        public bool VARIsActive => VAEnabled == true && RecordingThreshold != null && RecordingThreshold > 0;
        public string Filename { get; set; }

        public IRecordingController Controller { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== MICROPHONE PROPERTIES ===");
            sb.AppendLine("Device: " + DeviceName);
            sb.AppendLine("Filters: " + FiltersToString());
            sb.AppendLine("Recording Threshold: " + RecordingThresholdStr);
            if (!VAEnabled)
            {
                sb.AppendLine("VA is DISABLED");
            }

            sb.AppendLine($"VAR is active: {VARIsActive}");
            sb.AppendLine($"Sample Rate: {SampleRate}");
            sb.AppendLine($"Channels: {Channels}");
            sb.AppendLine($"MicLevel: {MicLevel}");
            sb.AppendLine("Filename: " + Filename);
            if (Controller != null) sb.AppendLine($"Controller: {Controller.GetType()}"); else sb.AppendLine("Controller: null");
            return sb.ToString();
        }

        /// <summary>
        /// Prints the word null rather than an empty value when no threshold is set.
        /// </summary>
        private string RecordingThresholdStr => RecordingThreshold == null ? "null" : RecordingThreshold.Value.ToString();


        private string FiltersToString()
        {
            // Each type found adds its name and a pipe, so Pause and Mute give
            // "FilterType.Pause|FilterType.Mute|", and no match gives an empty string.
            var ret = "";
            if (HasFilter(FilterType.SampleAggregator))
                ret += "FilterType.SampleAggregator|";
            if (HasFilter(FilterType.SaveToFile))
                ret += "FilterType.SaveToFile|";
            if (HasFilter(FilterType.VoiceActivation))
                ret += "FilterType.VoiceActivation|";
            if (HasFilter(FilterType.MemoryBuffer))
                ret += "FilterType.MemoryBuffer|";
            if (HasFilter(FilterType.Pause))
                ret += "FilterType.Pause|";
            if (HasFilter(FilterType.Mute))
                ret += "FilterType.Mute|";
            return ret;
        }

        private bool HasFilter(FilterType t)
        {
            // A type counts as present when its value shares any bit with Filters.
            return (Filters & (uint)t) != 0;
        }
    }
}
