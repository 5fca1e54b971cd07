using log4net;
using System;
using System.Threading.Tasks;

namespace MynaDataCommon
{
    public abstract class ICalendarDataSource
    {
        //
        // back-application faceplate to the calendar data source.
        //
        public enum DataProvider
        {
            /// <summary>
            /// The order sets the underlying values (Null is 0); changing it changes any stored
            /// numeric value.
            /// </summary>
            Null,
            Google,
            Outlook,
            Exchange,
        }

        protected ILog Log;                     // pointer to log4net logger
        protected string AppDataPath;           // pointer to folder where welcome html and related files are stored.

        /// <summary>
        /// Each subclass must report its own provider, login state and account name; the base gives
        /// no defaults.
        /// </summary>
        public abstract DataProvider Provider { get; }
        public abstract bool IsLoggedIn();
        public abstract String AccountName();

        public ICalendar Calendar { get; protected set; }

        /// <summary>
        /// args must not be null, since all three fields are read from it. Calendar can be null if
        /// Cal was never set.
        /// </summary>
        protected ICalendarDataSource( DataSourceParams args )
        {
            Log = args.Logger;
            AppDataPath = args.AppDataPath;
            Calendar = args.Cal;
        }

        /// <summary>
        /// called on program exit to kill any ongoing network connections
        /// </summary>
        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// main entry routine to connect and download the calendar
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        public virtual async Task FetchCalendar(int days, String lang)
        {
        }

        /// <summary>
        /// update the start and end time for the specified event.
        /// </summary>
        /// <param name="ce"></param>
        /// <returns>true on success</returns>
        public virtual async Task<bool> UpdateEventStartEnd(CalendarEvent ce)
        {
            // The base does not support editing, so it always reports failure.
            return false;
        }

        /// <summary>
        /// try to login to the data provider.
        /// </summary>
        /// <param name="silentonly">if true, only login silently using cached settings</param>
        /// <returns>null or empty string on success, error description on failure</returns>
        public virtual async Task<string> Login(Boolean silentonly=false)
        {
            // The base always reports success, so a provider that needs sign-in must override
            // this.
            return null;
        }

        /// <summary>
        /// logout from the data provider.  the login state is reset and the user interactive
        /// login dialog should appear at the next login attempt.
        /// </summary>
        public virtual async void Logout()
        {
        }
    }
}
