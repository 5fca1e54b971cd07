/*
 * Holds process-wide Microsoft Graph state and the operations on it: one MSAL public client
 * application with a file-backed token cache, and the authentication provider created by the
 * latest login. Init must run first to build the client and hook up the cache. Login then creates
 * the provider, and FetchCalendar and UpdateEventStartEnd only talk to Graph while that provider
 * holds a token. Fetched events are turned into CalendarEvent objects and pushed into a
 * caller-supplied ICalendar sink, while updates write an event's start and end back by its Graph
 * id. All members are static, so every caller shares the same state.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MynaDataCommon;
using log4net;

namespace GraphLib
{
    internal class GraphLib
    {
        /// <summary>
        /// Default application id, used when Init receives a null or empty client id.
        /// </summary>
        private static readonly string ClientId = "00000000-0000-0000-0000-000000000000";
        private static string GraphAPIEndpoint_Me = "https://graph.microsoft.com/v1.0/me";
        /// <summary>
        /// Joined to Instance in Init to form the authority URL; the common tenant accepts both
        /// work or school accounts and personal Microsoft accounts.
        /// </summary>
        private static readonly string Tenant = "common";
        private static readonly string Instance = "https://login.microsoftonline.com/";
        /// <summary>
        /// The fixed scope list that every Login asks for when acquiring tokens.
        /// </summary>
        private static readonly string[] Scopes = { "User.Read", "Calendars.Read" };
        private static ILog log = null;
        private static bool _extendedScopes = false;
        private static string _welcomeDataPath = null;
        /// <summary>
        /// Set in Init when no token cache file existed yet, and cleared by the first successful
        /// Login.
        /// </summary>
        private static bool _firstLogin = false;

        /// <summary>
        /// Shared MSAL client; it is null until Init runs and again after DeInit, which is what
        /// Initialised tests.
        /// </summary>
        private static IPublicClientApplication PublicClientApp { get; set; }
        /// <summary>
        /// Replaced on each Login; IsLoggedIn, AccountName and both Graph calls read through it.
        /// </summary>
        private static MsalAuthenticationProvider AuthProvider { get; set; }
        public static bool Initialised() => PublicClientApp != null;
        public static void Init(bool scopesEx, ILog logger, string appDataPath, string welcomeDataPath, string clientId = null)
        {
            log = logger;
            _welcomeDataPath = welcomeDataPath;
            // always have user.read scope in the scopes list!
            _extendedScopes = scopesEx;

            if (string.IsNullOrEmpty(clientId))
            {
                clientId = ClientId;
            }

            // The second WithAuthority argument asks MSAL to validate the authority, and the
            // redirect URI must match the one registered for the application id.
            PublicClientApp = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(Instance + Tenant, true)
                .WithRedirectUri("myapp://auth")
                .Build();

            // Checked before serialization is enabled, because the cache callbacks create the file
            // once the cache changes.
            _firstLogin = !TokenCacheHelper.CacheFileExists(appDataPath);
            TokenCacheHelper.EnableSerialization(appDataPath, PublicClientApp.UserTokenCache);
        }
        public static void DeInit()
        {
            // Only the logger and client are cleared. Init must run again before Login, while
            // AuthProvider keeps whatever the last login left.
            log = null;
            PublicClientApp = null;
        }
        public static bool IsLoggedIn()
        {
            // True only after a Login whose provider obtained a token, and until Logout clears
            // that token.
            return ( (AuthProvider != null && AuthProvider.IsAuthorised));
        }
        public static string AccountName()
        {
            return AuthProvider?.AccountName;
        }


        private static string DateHelper(DateTime dt)
        {
            // Month/day/year without zero padding, as used for the calendarView range parameters;
            // for example, 3 January 2022 becomes 1/3/2022.
            return $"{dt.Month}/{dt.Day}/{dt.Year}";
        }
        /// <summary>
        /// Builds an ISO 8601 timestamp with no offset, since the zone travels separately in
        /// DateTimeTimeZone; for example, 5 March 2022 09:07:04 gives 2022-03-05T09:07:04.
        /// </summary>
        private static string ConvertTime(DateTime dt)
        {
            string y = $"{dt.Year}-{dt.Month:00}-{dt.Day:00}";
            string t = $"{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}";
            return y + "T" + t;
        }

        public static async Task<bool> UpdateEventStartEnd(CalendarEvent ce)
        {
            // Returns false rather than throwing when not signed in, when no client can be made,
            // or when the update request fails.
            if (!IsLoggedIn())
            {
                return false;
            }

            GraphServiceClient graphClient = AuthProvider.GetServiceClient;

            if (graphClient == null)
            {
                return false;
            }

            // Start and end are sent as local wall-clock times tagged with the local zone id, so
            // Graph reads them in that zone.
            DateTimeTimeZone dtstart = new DateTimeTimeZone();
            dtstart.TimeZone = TimeZoneInfo.Local.Id;
            dtstart.DateTime = ConvertTime(ce.ScheduledStart);

            DateTimeTimeZone dtend = new DateTimeTimeZone();
            dtend.TimeZone = TimeZoneInfo.Local.Id;
            dtend.DateTime = ConvertTime(ce.ScheduledEnd);

            // Only Start and End are set, so the update changes just those two fields on the event
            // named by CalId.
            Event gevent = new Event
            {
                Start = dtstart, End = dtend
            };

            try
            {
                // The returned event is not inspected; reaching the next line is what signals
                // success.
                Event item = await graphClient.Me.Calendar.Events[ce.CalId].Request().UpdateAsync(gevent);
                return (true);

            } catch (Exception ) { 

            }

            return (false);
        }

        public static async Task FetchCalendar(ICalendar calendar, int days, string lang)
        {

            // Every path logs, so Init must already have set the logger.
            if (calendar == null)
            {
                log.Error("GraphLib.FetchCalendar calendar (sink) is null");
                return;
            }
            // Cleared before the login check, so a signed-out fetch leaves the sink empty instead
            // of holding stale events.
            calendar.Clear();
            log.Info($"GraphLib.FetchCalendar lookahead days={days}");

            //
            // check we are logged in.
            //
            if (!IsLoggedIn())
            {
                log.Info($"GraphLib.FetchCalendar : not logged in");
                return;
            }
            log.Info($"GraphLib.FetchCalendar : logged in as {AuthProvider.AccountName}");


            //
            // get me!
            //
            GraphServiceClient graphClient = AuthProvider.GetServiceClient;

            // GetServiceClient returns null when the provider holds no token.
            if (graphClient == null)
            {
                return;
            }
            log.Debug("GraphLib.FetchCalendar : got ServiceClient");

            //
            // construct a query
            //
            try
            {
                // calendarView takes its window as start and end query parameters, orderby sorts
                // by start time, and $top sets the page size. The window runs from midnight today
                // for the given number of days; for example, days = 7 on 1/3/2022 gives 1/3/2022
                // to 1/10/2022.
                List<QueryOption> qo = new List<QueryOption>
                                {
                                    // start datetime. eg 7/26/2021
                                    new QueryOption("startDateTime", DateHelper(DateTime.Today) ),
                                    // start datetime + days
                                    new QueryOption("endDateTime", DateHelper(DateTime.Today + new TimeSpan(days, 0, 0, 0)) ),
                                    new QueryOption("orderby", "start/datetime"),
                                    new QueryOption("$top", "1000")
                                };

                var request = graphClient.Me.CalendarView.Request(qo);
                // Built only so the full request can be logged before it is sent.
                HttpRequestMessage hrm = request.GetHttpRequestMessage();

                log.Debug($"GraphLib.FetchCalendar :HttpRequestMessage = {hrm}");

                // Only this first returned page is read; no further pages are requested.
                IUserCalendarViewCollectionPage events = await request.GetAsync();

                log.Debug($"GraphLib.FetchCalendar :  # events returned = {events.Count}");
                // iterate the results, adding them to the sink 

                foreach (Event e in events)
                {
                    // Each Graph event becomes one CalendarEvent tagged with the signed-in
                    // account, the caller's language and its Graph id, which UpdateEventStartEnd
                    // later uses to find the event.
                    CalendarEvent ce = new CalendarEvent(AuthProvider.AccountName, e.Subject, e.Id, lang)
                    { 
                        Location = e.Location.DisplayName, 
                        IsAllDay = e.IsAllDay.GetValueOrDefault(), 
                        IsOnline = e.IsOnlineMeeting.GetValueOrDefault(),
                        // the timestamps from Graph are taken as UTC and converted to local time
                        ScheduledStart = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(e.Start.DateTime), TimeZoneInfo.Local),
                        ScheduledEnd = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(e.End.DateTime), TimeZoneInfo.Local),
                        OnlineMeetingUrl = e.OnlineMeetingUrl
                    };

                    // Only each attendee's email address is kept.
                    foreach(Attendee a in e.Attendees)
                    {
                        ce.Attendees.Add(a.EmailAddress.Address);
                    }

                    foreach(string c in e.Categories)
                    {
                        ce.Categories.Add(c);
                    }

                    // Events are inserted one at a time, so if a later event throws, the earlier
                    // ones stay in the sink alongside LoadException.
                    calendar.Insert(ce);
                }

                log.Info($"GraphLib.FetchCalendar :  created {calendar.Count} instances of  CalendarEvent");
            }
            catch (Exception ex)
            {
                log.Error("GraphLib.FetchCalendarEvents. Exception:" + ex.Message);
                // The exception is handed to the sink rather than rethrown, so callers detect a
                // failed load through LoadException.
                calendar.LoadException = ex;
            }
        }

        /// <summary>
        /// Returns the account name on success or null when sign-in failed or was declined; any
        /// other failure, such as no network, throws. A new provider replaces the previous one
        /// each time.
        /// </summary>
        public static async Task<string> Login(bool silentonly = false)
        {
            string accountName = null;

            if (PublicClientApp == null)
            {
                throw new Exception("GraphLib not initialised");
            }

            // The shared client's token cache may let the silent path succeed without any prompt.
            AuthProvider = new MsalAuthenticationProvider(PublicClientApp, Scopes);
            // With silentonly set the user is never prompted; a cache miss leaves IsAuthorised
            // false, and the method returns null.
            await AuthProvider.GetAuthenticationAsync(silentonly);

            if (AuthProvider.IsAuthorised)
            {
                //
                // successful login
                accountName = AuthProvider.AccountName;

                // Cleared only on success, so a failed first attempt still counts as the first
                // login.
                if (_firstLogin)
                {
                    _firstLogin = false;
                }
            }

            return accountName;
        }

        public static async void Logout()
        {
            if (PublicClientApp == null)
            {
                throw new Exception("GraphLib not initialised");
            }

            // Signs out only the first cached account. The provider's token is dropped, so
            // IsLoggedIn turns false, and then the account is removed from the cache, which the
            // cache callbacks write to disk.
            IEnumerable<IAccount> accounts = await PublicClientApp.GetAccountsAsync();
            if (accounts.Any())
            {
                try
                {
                    AuthProvider.Logout();
                    await PublicClientApp.RemoveAsync(accounts.FirstOrDefault());
                }
                catch (MsalException ex)
                {
                    log.Error("Error signing-out user: " + ex.Message);
                    // MSAL failures are logged and then rethrown to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends a GET with the token as a bearer header and returns the response body whatever the
        /// status code, or the exception's text when sending fails.
        /// </summary>
        private static async Task<string> GetHttpContentWithToken(string url, string token)
        {
            var httpClient = new HttpClient();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                //Add the token in Authorization header
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                HttpResponseMessage response = await httpClient.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();
                return content;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

    }
}
