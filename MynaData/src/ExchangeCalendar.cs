/*
 * Exchange calendar: a Calendar subclass that only fixes Source and the text DisplayName uses, and
 * its audit file is named from Source.
 */
using log4net;
using MynaDataCommon;

namespace MynaData
{
    /// <summary>
    /// Can be built, but DataSourceWrapper and DataSourceFactory both refuse the Exchange provider.
    /// </summary>
    internal class ExchangeCalendar : Calendar
    {
        /// <summary>
        /// Read during the base constructor to name the audit file, so it must stay a constant.
        /// </summary>
        public override ICalendarDataSource.DataProvider Source =>
            ICalendarDataSource.DataProvider.Exchange;

        internal ExchangeCalendar(ILog logger, string appDataPath, UserPrefs up) : base(logger, appDataPath, up)
        {
        }

        public override string ToString()
        {
            return "Exchange";
        }

        internal static ExchangeCalendar Factory(ILog log, string appDataPath, UserPrefs up)
        {
            return new ExchangeCalendar(log, appDataPath, up);
        }
    }
}
