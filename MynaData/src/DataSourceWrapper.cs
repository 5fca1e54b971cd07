using System;
using System.IO;
using System.Reflection;
using log4net;
using MynaDataCommon;

namespace MynaData
{
    /// <summary>
    /// Wraps the calendar data source so other objects that need access to calendar events
    /// are unchanged even if the user reconnects to another source.
    /// 
    /// The wrapper also makes it possible to present a friendly "Sign in [service]" 
    /// button in the navigation pane, and run the cloud service login helper within
    /// the wrapper.  The helper returns a disconnected data source, and the wrapper
    /// substitutes the new value in Src.
    /// 
    /// </summary>
    public class DataSourceWrapper
    {
        private ILog _log;
        private UserPrefs _up;
        private string _appDataPath;

        public event EventHandler OnDisconnect;

        /// <summary>
        /// Static and set by each new wrapper's constructor, so the last wrapper created decides
        /// whether Google is offered.
        /// </summary>
        private static bool _googleVisible;

        /// <summary>
        /// Exchange is never available; Google depends on the user preference.
        /// </summary>
        public static bool DataSourceAvailable(ICalendarDataSource.DataProvider dp)
        {
            if (dp == ICalendarDataSource.DataProvider.Exchange)
                return false;

            if (dp == ICalendarDataSource.DataProvider.Google && !_googleVisible)
                return false;

            return true;
        }

        public ICalendarDataSource Src
        {
            get;
            private set;
        }

        public DataSourceWrapper(UserPrefs up)
        {
            _log = MynaGlobal.Log;
            _up = up;
            _appDataPath = MynaGlobal.AppDataPath;
            _googleVisible = up.GoogleSignInVisible;
        }

        public void Disconnect()
        {
            // Switches to the Null source rather than leaving Src null, so callers always have a
            // source to use.
            Connect(ICalendarDataSource.DataProvider.Null);
            OnDisconnect?.Invoke(null, null);
        }

        public void Connect(ICalendarDataSource.DataProvider dp)
        {
            if(! DataSourceAvailable(dp))
                throw new NotImplementedException($"Datasource {dp} not implemented");

            _log.Info($"DataSourceWrapper: Connect({dp})");
            // Connecting again to the current provider does nothing, so the existing login stays
            // in place.
            if ((Src != null) && (Src.Provider == dp))
            {
                _log.Info($"DataSourceWrapper: Current connection is already {dp}. Exit.");
                return;
            }

            DataSourceParams param = null;
            switch (dp)
            {
                case ICalendarDataSource.DataProvider.Exchange:
                    throw new NotImplementedException();
                case ICalendarDataSource.DataProvider.Google:
                    param = new GoogleDataSourceParams();
                    break;
                case ICalendarDataSource.DataProvider.Outlook:
                    // Outlook access uses the read/write calendar preference.
                    param = new GraphDataSourceParams(_up.CalendarReadWrite, null);
                    break;
                case ICalendarDataSource.DataProvider.Null:
                    param = new NullDataSourceParams();
                    break;
            }

            param.Logger = _log;
            param.AppDataPath = _appDataPath;
            param.WelcomeHTMLPath = WelcomeHtmlPath;

            var src = DataSourceFactory.Factory(param, _up); 
            // The old source is logged out only once the new one is built, and the preference is
            // only saved then, so a failed connect keeps the old source signed in and stored.
            Src?.Logout();
            Src = src;
            _up.CalendarDataSource = dp;
        }

        private string WelcomeHtmlPath
        {
            get
            {
                // Resolved next to the entry assembly, not the working directory.
                var me = new FileInfo(Assembly.GetEntryAssembly().Location);
                var path = me.DirectoryName;
                return Path.Combine(path, "welcome.html");
            }
        }
    }
}
