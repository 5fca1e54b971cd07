/*
 * Reads upcoming events from the user's primary Google Calendar into an ICalendar, behind the
 * ICalendarDataSource base class. GoogleCalendarDataSource is a thin adapter: each call forwards
 * to the static GoogleLib, so every instance shares one credential, account name, token folder and
 * logger. The constructor initialises that shared state, Login must then succeed before
 * FetchCalendar will load anything, and Logout clears the state and revokes the token.
 * FetchCalendar does not throw; it empties the calendar and records any failure in the calendar's
 * LoadException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using Google.Apis.Services;

using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Requests;
using System.Threading;

using System.IO;

using MynaDataCommon;

namespace GoogleLib
{
    public class GoogleCalendarDataSource : ICalendarDataSource
    {
        public override ICalendarDataSource.DataProvider Provider { get { return ICalendarDataSource.DataProvider.Google;  } }

        /// <summary>
        /// Only the first instance whose logger is set runs Init; later instances keep the earlier
        /// logger and paths.
        /// </summary>
        public GoogleCalendarDataSource(DataSourceParams args) : base(args)
        {
            if (!GoogleLib.Initialised())
            {
                GoogleLib.Init(args.Logger,args.AppDataPath, args.WelcomeHTMLPath);
            }
        }
        public override string AccountName()
        {
            return GoogleLib.AccountName();
        }
        public override bool IsLoggedIn()
        {
            return GoogleLib.IsLoggedIn();
        }
        /// <summary>
        /// GoogleLib.FetchCalendar records its own failures on the calendar, so this catch only
        /// logs what escapes that handler.
        /// </summary>
        public override async Task FetchCalendar(int days, string lang)
        {
           try
            {
                await GoogleLib.FetchCalendar(Calendar,days,lang);
            }
            catch (Exception exc)
            {
                Log.Error($"GoogleLib.FetchCalendar - exception "+ exc.Message);
            }
        }

        public override async Task<bool> UpdateEventStartEnd(CalendarEvent ce)
        {
            // GCal event non-editable 
            return true;
        }
        /// <summary>
        /// Returns the account email on success, or null when silentonly is set and no saved token
        /// exists; errors from GoogleLib.Login reach the caller.
        /// </summary>
        public override async Task<string> Login(bool silentonly=false)
        {
            return await GoogleLib.Login(silentonly);
        }
        public override async void Logout()
        {
            GoogleLib.Logout();
        }
    }

    /// <summary>
    /// All state is static, so there is one signed-in account per process however many data sources
    /// exist.
    /// </summary>
    class GoogleLib
    {
        private static log4net.ILog log = null;

        private static readonly string CLIENT_ID = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private static readonly string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
        private static readonly string[] Scopes = {
            CalendarService.Scope.CalendarReadonly,
            PeopleServiceService.Scope.UserinfoProfile,
            PeopleServiceService.Scope.UserinfoEmail
        };

        private static readonly string ApplicationName = "MynaRecorder";

        /// <summary>
        /// Holds the email read from the People API; AccountName reports it only while Credential
        /// is set.
        /// </summary>
        private static string _accountName = null;

        private static string _welcomeHTMLPath = null;

        private static UserCredential Credential { get; set; }

        private static string AppDataPath;
        
        public static void Init(log4net.ILog logger, string appDataPath, string welcomeHTMLPath)
        {
            log  = logger;
            Credential = null;
            AppDataPath = appDataPath;
            _accountName = null;
            _welcomeHTMLPath = welcomeHTMLPath;
        }
        public static bool Initialised()
        {
            // Initialisation is judged by the logger alone, so Init called with a null logger
            // still counts as not initialised.
            return log!=null;
        }
        public static bool IsLoggedIn()
        {
            // Logged in needs both a credential and a non-empty email, so a credential whose
            // profile lookup failed does not count.
            return ((Credential!=null) && !String.IsNullOrEmpty(AccountName()));
        }
        public static string AccountName()
        {
            if (Credential != null)
            {
                return _accountName;
            }
            return null;
        }
        private static string TokenDirectory()
        {
            string tokenDirectory = "token.json";
            // The combined path is handed to FileDataStore as a full folder path, and token files
            // are written inside it.
            return Path.Combine(AppDataPath, tokenDirectory);
        }

        private static bool TokenExists()
        {
            if (!Directory.Exists(TokenDirectory()))
            {
                return false;
            }
            else
            {
                // FileDataStore names each stored entry after the stored type's full name plus the
                // key, and Login stores under the key "me", which gives this file.
                string tokenFile = Path.Combine(TokenDirectory(), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-me");

                return File.Exists(tokenFile);
            }

        }

        public static async Task<string> Login(bool silentOnly)
        {
            // Read before authorising, because authorising creates the token file; it marks a
            // first-time login and gates both the silent bail-out and the welcome page.
            bool warn = !TokenExists();
            try
            {
                _accountName = null;

                if (silentOnly & warn)
                {
                    // we bail out as if we open the HTML authetication
                    //  window unecessarily that view is not hidden
                    return null;
                }

                // Reuses the stored token for user "me" when one exists, otherwise runs the
                // browser consent flow; .Result waits for it to finish before the profile lookup.
                Credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
            new ClientSecrets
            {
                ClientId = CLIENT_ID,
                ClientSecret = CLIENT_SECRET,
            },
            Scopes,
            "me",
            CancellationToken.None,
            new FileDataStore(TokenDirectory(), true)).Result;
                log.Info($"Google credentials file saved to: " + TokenDirectory());

                // Throws if the profile request fails, which sends control to the catch below and
                // clears Credential.
                _accountName = GetProfileEmailAddress();

                // The welcome page opens only after a successful first-time login, and only when
                // that file exists.
                if (IsLoggedIn() & warn)
                {
                    if (File.Exists(_welcomeHTMLPath)) 
                    {
                        System.Diagnostics.Process.Start(_welcomeHTMLPath);
                    }
                }
                return _accountName;
            }
            catch (Exception exc)
            {
                log.Error("GoogleWebAuthorizationBroker.AuthorizeAsync Exception - "+exc.Message);
                // Resetting Credential keeps IsLoggedIn false after any failure, including a
                // failed profile lookup after authorisation succeeded.
                Credential = null;
                throw exc;
            }
        }
 
        private static string GetProfileEmailAddress()
        {
            if (Credential == null) 
            {
                return null;
            }
            try
            {
                PeopleServiceService peopleServiceService = new PeopleServiceService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = Credential,
                    ApplicationName = ApplicationName,
                });

                PeopleResource.GetRequest GetInfoRequest = peopleServiceService.People.Get("people/me");
                // Limits the response to names and email addresses; the first email address
                // becomes the account name.
                GetInfoRequest.RequestMaskIncludeField = "person.names,person.emailAddresses";
                Person FetchedProfile = GetInfoRequest.Execute();
                return FetchedProfile.EmailAddresses[0].Value;
            }
            catch (Exception exc)
            {
                log.Error($"GoogleLib.GetProfile - Exception: " + exc.Message);
                throw exc;
            }
        }
        public static async void Logout()
        {
            // Cleared before the revoke, so the sign-in ends here even when revoking fails.
            UserCredential credential = Credential;
            // The shared fields are cleared before any await, so IsLoggedIn is false as soon as
            // Logout is called.
            Credential = null;
            _accountName = null;
            try
            {
                if (credential != null) {
                    await credential.RevokeTokenAsync(CancellationToken.None);
                }
            }
            catch (Exception exc)
            {
                // Logged, not thrown: from this async void a failure, such as no network, would
                // end the program.
                log.Error("GoogleLib.Logout - Exception: " + exc.Message);
            }
        }

        public static async Task FetchCalendar(ICalendar calendar, int days,string lang)
        {
            try
            {
                // Cleared first, so after any failure the calendar is left empty with
                // LoadException set rather than holding stale events.
                calendar.Clear();

                // Terminate if not authenticated
                if (!IsLoggedIn())
                {
                    throw new InvalidOperationException("No login credentials");
                }
                log.Info($"GoogleLib.FetchCalendar : logged in as " + AccountName());

                log.Info($"GoogleLib.FetchCalendar lookahead days={days}");

                // Create Google Calendar API service.
                CalendarService service = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = Credential,
                    ApplicationName = ApplicationName,

                });

                // Define parameters of request.
                EventsResource.ListRequest request = service.Events.List("primary");
                request.TimeMin = DateTime.Now;
                // The window runs from now to now plus days, e.g. days=7 covers the next week;
                // days=0 gives an empty window.
                request.TimeMax = DateTime.Now + new TimeSpan(days,0,0,0);
                request.ShowDeleted = false;
                // Expands recurring events into single instances, which the Calendar API requires
                // for ordering by start time.
                request.SingleEvents = true;
                request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

                // List events.
                Google.Apis.Calendar.v3.Data.Events events = request.Execute();
                Console.WriteLine("Upcoming events:");
                if (events.Items != null && events.Items.Count > 0)
                {

                    foreach (var eventItem in events.Items)
                    {
                        // skip events with either start/end missing
                        if ((eventItem.Start.DateTime.HasValue) && (eventItem.End.DateTime.HasValue))
                        {
                            CalendarEvent ce = new CalendarEvent(GoogleLib._accountName, eventItem.Summary, eventItem.Id, lang, false)
                            {
                                Location = eventItem.Location == null ? string.Empty : eventItem.Location,
                                IsAllDay = false,
                                IsOnline = false,
                                ColourId = eventItem.ColorId,
                                ScheduledStart = eventItem.Start.DateTime.Value,
                                ScheduledEnd = eventItem.End.DateTime.Value,
                            };

                            // The attendee emails are added to the same object after it is
                            // inserted.
                            calendar.Insert(ce);

                            if (eventItem.Attendees != null) {
                                foreach (var attendee in eventItem.Attendees) {
                                    ce.Attendees.Add(attendee.Email);
                                }
                            }
                        }
                        else
                        {
                            log.Warn("Rejected Google event "+eventItem.Summary+" as start and/or end not defined");
                        }
                    }
                    // The count is logged only when the response held at least one event.
                    log.Info($"GoogleLib.FetchCalendar :  created {calendar.Count} instances of  CalendarEvent");
                }
            }
            catch (Exception exc)
            {
                log.Error("GoogleLib.FetchCalendar - Exception " + exc.Message);
                // Stored rather than rethrown, so callers check LoadException after the call.
                calendar.LoadException = exc;
            }
        }
    }
}
