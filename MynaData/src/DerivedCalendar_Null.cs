/*
 * Supplies the Null provider, used when no calendar service is connected: an empty calendar, plus
 * a data source that has no account and is never logged in.
 */
using MynaDataCommon;
using System;
using log4net;


namespace MynaData
{
    internal class NullCalendar : Calendar
    {
        public override ICalendarDataSource.DataProvider Source =>
            ICalendarDataSource.DataProvider.Null;

        /// <summary>
        /// Used for the Null provider: no account, never logged in.
        /// </summary>
        internal NullCalendar(ILog logger, string appDataPath, UserPrefs up) : base(logger, appDataPath, up)
        {
        }

        public override string ToString()
        {
            return "Null";
        }

        internal static NullCalendar Factory(ILog log, string appDataPath, UserPrefs up)
        {
           return new NullCalendar(log, appDataPath, up);
        }

        /// <summary>
        /// Overrides the base text, which would otherwise read "Null Calendar" from ToString.
        /// </summary>
        public override String DisplayName()
        {
            return "Calendar";
        }
    }

    public class NullCalendarDataSource : ICalendarDataSource
    {
        public override ICalendarDataSource.DataProvider Provider => ICalendarDataSource.DataProvider.Null;
        public NullCalendarDataSource(DataSourceParams args) : base(args)
        { 

        }

        public override string AccountName() => "";

        /// <summary>
        /// There is nothing to disconnect; DataSourceWrapper.Disconnect switches to this provider
        /// instead of leaving no source at all.
        /// </summary>
        public override void Disconnect()
        {
        }

        public override bool IsLoggedIn()
        {
            return false;
        }
    }
}
