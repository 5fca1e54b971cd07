/*
 * Adapts the static Graph library to the calendar data source contract the rest of the program
 * uses, with each override handing its work to a matching GraphLib call. The constructor
 * initialises the shared library only the first time it runs. Every later instance therefore
 * reuses the same client application, token cache and signed-in provider. Login must succeed
 * before fetches or updates return any data.
 */
using System;
using log4net;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System.Threading.Tasks;
using MynaDataCommon;

namespace GraphLib
{
    public class GraphCalendarDataSource : ICalendarDataSource
    {
        //
        // E X P O R T E D
        ////////////////////////

        public override DataProvider Provider => DataProvider.Outlook;
        public GraphCalendarDataSource(DataSourceParams args) : base(args)
        {
            // Init reads its settings from the Graph-specific parameter subtype.
            GraphDataSourceParams gparams = args as GraphDataSourceParams;

            //
            // first, initialise the Graph library
            //
            if (!GraphLib.Initialised())
            {
                // GraphLib state is static, so a second data source skips Init and keeps the first
                // one's client id, paths and logger.
                GraphLib.Init(
                    gparams.ScopesEx,
                    gparams.Logger,
                    gparams.AppDataPath,
                    gparams.WelcomeHTMLPath,
                    gparams.ClientId);
            }
        }

        public override string AccountName() => GraphLib.AccountName();
        public override bool IsLoggedIn() => GraphLib.IsLoggedIn();
        public override async Task FetchCalendar(int days, string lang)
        {
            // Errors that escape GraphLib are logged and swallowed here. Failures inside the Graph
            // query itself are stored on the calendar's LoadException instead.
            try
            {
                await GraphLib.FetchCalendar(Calendar, days, lang);
            }
            catch (Exception e)
            {
                Log.Error($"GraphLib.FetchCalendar - exception {e.Message}");
            }
        }
        public override async Task<bool> UpdateEventStartEnd(CalendarEvent ce)
        {
            return (await GraphLib.UpdateEventStartEnd(ce));
        }
        public override async Task<string> Login(bool silentonly = false)
        {
            return (await GraphLib.Login(silentonly));
        }
        public override async void Logout()
        {
            GraphLib.Logout();
        }
    }
}
