/*
 * Builds a dash-separated local timestamp, ordered day, month, year, hour, minute, second.
 */
using System;

namespace MynaDataCommon
{
    public class Global
    {
        public static string DateTimeSuffix
        {
            get
            {
                // Reading the clock once keeps every field from the same instant.
                var dt = DateTime.Now;
                // Every field except the year is zero-padded to two digits, so day 5 becomes 05.
                return $"{dt.Day:00}-{dt.Month:00}-{dt.Year}-{dt.Hour:00}-{dt.Minute:00}-{dt.Second:00}";
            }
        }
    }
}
