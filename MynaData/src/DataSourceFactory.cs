/*
 * Builds the calendar for the requested provider, then the matching data source, and hands the
 * calendar over through args.Cal.
 */
using System;
using GoogleLib;
using MynaDataCommon;
using log4net;


namespace MynaData
{
    public class DataSourceFactory
    {
        public static ICalendarDataSource Factory(DataSourceParams args, UserPrefs up)
        {
            // The calendar is stored in args before any data source constructor runs, so the
            // source is built with its calendar already in place.
            args.Cal = Calendar.Factory(args.Provider, args.Logger, args.AppDataPath, up);

            ICalendarDataSource ds = null;
            switch (args.Provider)
            {
                case ICalendarDataSource.DataProvider.Null:
                    ds = new NullCalendarDataSource(args);
                    break;
                case ICalendarDataSource.DataProvider.Google:
                    ds = new GoogleCalendarDataSource(args);
                    break;
                case ICalendarDataSource.DataProvider.Outlook:
                    ds = new GraphLib.GraphCalendarDataSource(args);
                    break;
                case ICalendarDataSource.DataProvider.Exchange:
                    // Exchange throws here even though Calendar.Factory has already built an
                    // Exchange calendar.
                    throw new NotImplementedException();
            }

            // A provider value with no case returns null.
            return ds;
        }
    }
}
