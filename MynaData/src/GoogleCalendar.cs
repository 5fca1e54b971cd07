using log4net;
using MynaDataCommon;

namespace MynaData
{
    /// <summary>
    /// Source is Google, so its audit file is kept apart from other providers.
    /// </summary>
    internal class GoogleCalendar : Calendar
    {
        public override ICalendarDataSource.DataProvider Source =>
            ICalendarDataSource.DataProvider.Google;

        internal GoogleCalendar(ILog logger, string appDataPath, UserPrefs up) : base(logger, appDataPath, up)
        {
        }

        public override string ToString()
        {
            return "Google";
        }

        /// <summary>
        /// Returns the base-class calendar with Google as its source.
        /// </summary>
        public static GoogleCalendar Factory(ILog log, string appDataPath, UserPrefs up)
        {
            return new GoogleCalendar(log, appDataPath, up);
        }
    }
}
