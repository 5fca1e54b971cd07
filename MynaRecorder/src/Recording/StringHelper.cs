using System;

namespace MynaRecorder.Recording
{
    static class StringHelper
    {
        public static string QuoteStr(string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// 1 h 2 min 3.456 s gives "01:02:03.456" with milliseconds; without them it gives
        /// "01:02:03", or "02:03" when short and under an hour.
        /// </summary>
        public static string SpanToString(TimeSpan t, bool milliseconds, bool shortform)
        {
            string s = (shortform && t.TotalHours < 1)
                ? string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds)
                : string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            if (milliseconds)
                s += string.Format(".{0:000}", t.Milliseconds);
            return s;
        }

        /// <summary>
        /// The local offset from UTC now, e.g. "UTC+01:00" or "UTC-05:00".
        /// </summary>
        public static string UTCTimeZone()
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return string.Format("UTC{0}{1:00}:{2:00}", offset < TimeSpan.Zero ? "-" : "+", Math.Abs(offset.Hours), Math.Abs(offset.Minutes));
        }
    }
}
