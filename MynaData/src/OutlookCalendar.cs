/*
 * Outlook calendar: a Calendar subclass that fixes Source, which names its audit file, and the
 * text DisplayName shows.
 */
using log4net;
using MynaDataCommon;

namespace MynaData
{
    /// <summary>
    /// Source is Outlook; DataSourceFactory pairs it with the Graph data source.
    /// </summary>
    internal class OutlookCalendar : Calendar
    {
        public override ICalendarDataSource.DataProvider Source =>
            ICalendarDataSource.DataProvider.Outlook;

        /// <summary>
        /// Private, so instances come only from Factory, which Calendar.Factory calls for the
        /// Outlook provider.
        /// </summary>
        private OutlookCalendar(ILog logger, string appDataPath, UserPrefs up) : base(logger, appDataPath, up)
        {
        }

        public override string ToString()
        {
            return "Outlook";
        }

        internal static OutlookCalendar Factory(ILog log, string appDataPath, UserPrefs up)
        {
            return new OutlookCalendar(log, appDataPath, up);
        }
    }
}
