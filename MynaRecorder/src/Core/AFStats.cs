/*
 * Holds the settings and buffer counters of one voice activation pass and formats them as a
 * multi-line text report; every value is a plain settable property filled in by whatever runs the
 * pass.
 */
using System;
using System.Text;

namespace MynaRecorder.Core
{
    public class AFStats
    {
        public bool InsufficentData { get; set; }
        public double QuietDivisor { get; set; }
        public double Threshold { get; set; }
        public int BuffersProcessed { get; set; }
        public int BuffersFlushed { get; set; }
        public int BuffersSilenced { get; set; }

        /// <summary>
        /// Share of flushed buffers that were zeroed: 30 silenced out of 120 flushed gives 0.25,
        /// which ToString prints as 25.
        /// </summary>
        public double SilenceRatio => (double)BuffersSilenced / BuffersFlushed;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"QuietDivisor {QuietDivisor}");
            sb.AppendLine($"Quiet Threshhold {Threshold}");
            sb.AppendLine($"Buffers processed {BuffersProcessed}");
            sb.AppendLine($"Buffers flushed {BuffersFlushed}");
            sb.AppendLine($"Buffers silenced {BuffersSilenced}");
            sb.AppendLine($"Silence Ratio {Math.Round(SilenceRatio*100,2)}");
            return sb.ToString();
        }
    }
}
