/*
 * Tests for DataSourceWrapper and UserPrefs. The wrapper holds one current calendar source in Src.
 * Connect swaps in a source of the chosen provider and records the choice in
 * UserPrefs.CalendarDataSource. Disconnect drops back to the Null provider and raises
 * OnDisconnect. Google sign-in lives in static members of GoogleLib.GoogleLib, and SignInToGoogle
 * sets those members by reflection. Any test that signs in must therefore call Logout inside the
 * listener's using block, so that later tests start signed out.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using GoogleLib;
using log4net;
using MynaData;
using MynaDataCommon;
using Xunit;

namespace MynaRecorder.Tests
{
    public class DataSourceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty data folder
        /// and a logger set before any wrapper is made.
        /// </summary>
        public DataSourceTests()
        {
            MynaGlobal.Log = LogManager.GetLogger("tests");
            MynaGlobal.AppDataPath = CalendarTests.NewFolder();
        }

        /// <summary>
        /// Runs once per provider. Every provider must come back signed out: Login with true yields
        /// null or empty, IsLoggedIn is false and AccountName is empty.
        /// </summary>
        [Theory]
        [InlineData(ICalendarDataSource.DataProvider.Null)]
        [InlineData(ICalendarDataSource.DataProvider.Google)]
        [InlineData(ICalendarDataSource.DataProvider.Outlook)]
        public async Task ConnectGivesASignedOutSourceOfThatProviderAndStoresIt(ICalendarDataSource.DataProvider dp)
        {
            var up = new UserPrefs();
            var wrapper = new DataSourceWrapper(up);

            // A single Connect call must set the provider in three places: on Src, on its
            // calendar, and in the preferences.
            wrapper.Connect(dp);

            Assert.Equal(dp, wrapper.Src.Provider);
            Assert.Equal(dp, wrapper.Src.Calendar.Source);
            Assert.Equal(dp, up.CalendarDataSource);
            Assert.True(string.IsNullOrEmpty(await wrapper.Src.Login(true)));
            Assert.False(wrapper.Src.IsLoggedIn());
            Assert.True(string.IsNullOrEmpty(wrapper.Src.AccountName()));
        }

        /// <summary>
        /// Exchange is reported as unavailable, and connecting to it throws. Because the
        /// preferences still say Google afterwards, the stored provider is not overwritten when
        /// Connect throws.
        /// </summary>
        [Fact]
        public void ExchangeIsRefusedAndTheStoredChoiceStays()
        {
            var up = new UserPrefs();
            var wrapper = new DataSourceWrapper(up);
            wrapper.Connect(ICalendarDataSource.DataProvider.Google);

            Assert.False(DataSourceWrapper.DataSourceAvailable(ICalendarDataSource.DataProvider.Exchange));
            Assert.Throws<NotImplementedException>(() => wrapper.Connect(ICalendarDataSource.DataProvider.Exchange));
            Assert.Equal(ICalendarDataSource.DataProvider.Google, up.CalendarDataSource);
        }

        /// <summary>
        /// An event inserted before FetchCalendar is gone afterwards, so a fetch empties the
        /// calendar even when it cannot load. For Google the failure is not thrown but kept in
        /// LoadException as an InvalidOperationException.
        /// </summary>
        [Fact]
        public async Task FetchingOrEditingWhileSignedOutChangesNothing()
        {
            var wrapper = new DataSourceWrapper(new UserPrefs());
            wrapper.Connect(ICalendarDataSource.DataProvider.Google);
            wrapper.Src.Calendar.Insert(CalendarTests.Event("1", "Review", 10, 40));

            await wrapper.Src.FetchCalendar(7, "en");

            Assert.Equal(0, wrapper.Src.Calendar.Count);
            Assert.IsType<InvalidOperationException>(wrapper.Src.Calendar.LoadException);

            // Reconnecting replaces Src, so this event goes into the new Outlook calendar. That
            // fetch also empties it, and moving the event while signed out returns false.
            wrapper.Connect(ICalendarDataSource.DataProvider.Outlook);
            var evt = CalendarTests.Event("2", "Review", 10, 40);
            wrapper.Src.Calendar.Insert(evt);
            await wrapper.Src.FetchCalendar(7, "en");
            Assert.Equal(0, wrapper.Src.Calendar.Count);
            Assert.False(await wrapper.Src.UpdateEventStartEnd(evt));
        }

        /// <summary>
        /// Signs GoogleLib in as the browser sign-in would, with a token that a local listener
        /// revokes, since the tests stop at the sign-in page.
        /// </summary>
        static HttpListener SignInToGoogle(string account)
        {
            string url;
            // StartListener hands back the listener's base URL through the out parameter. The
            // revoke URL is built from it, so a Logout sends its revoke request to this process.
            var listener = MynaRecorder.Subscription.OAuth2.StartListener(out url);
            // Handles at most one request and closes its response. The callback also runs when the
            // using block closes the listener; EndGetContext then throws, which is why the
            // exception is swallowed.
            listener.BeginGetContext(r => { try { listener.EndGetContext(r).Response.Close(); } catch (Exception) { } }, null);
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "id", ClientSecret = "secret" },
                RevokeTokenUrl = url + "revoke"
            });
            // The type is looked up by name in the assembly that holds GoogleCalendarDataSource.
            // Credential is a non-public static property and _accountName a non-public static
            // field. Setting them therefore signs in every Google source in the process, using a
            // fixed access token instead of a browser.
            var lib = typeof(GoogleCalendarDataSource).Assembly.GetType("GoogleLib.GoogleLib");
            lib.GetProperty("Credential", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new UserCredential(flow, "me", new TokenResponse { AccessToken = "token" }));
            lib.GetField("_accountName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, account);
            // The caller disposes the listener with using, and only after Logout has sent its
            // revoke request.
            return listener;
        }

        /// <summary>
        /// After Logout, IsLoggedIn is false and AccountName is null rather than empty.
        /// </summary>
        [Fact]
        public void LoggingOutOfGoogleEndsTheSignIn()
        {
            var wrapper = new DataSourceWrapper(new UserPrefs());
            wrapper.Connect(ICalendarDataSource.DataProvider.Google);
            using (SignInToGoogle("me@example.org"))
            {
                Assert.True(wrapper.Src.IsLoggedIn());
                Assert.Equal("me@example.org", wrapper.Src.AccountName());

                wrapper.Src.Logout();

                Assert.False(wrapper.Src.IsLoggedIn());
                Assert.Null(wrapper.Src.AccountName());
            }
        }

        /// <summary>
        /// Setting _appDataPath to null makes building the Outlook source throw an
        /// ArgumentException or a subclass. Connect must then leave the old Google source in Src,
        /// still signed in.
        /// </summary>
        [Fact]
        public void AFailedSwitchKeepsTheSignedInSource()
        {
            var wrapper = new DataSourceWrapper(new UserPrefs());
            wrapper.Connect(ICalendarDataSource.DataProvider.Google);
            using (SignInToGoogle("me@example.org"))
            {
                // With no data folder the Outlook calendar cannot be built.
                typeof(DataSourceWrapper).GetField("_appDataPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wrapper, null);
                Assert.ThrowsAny<ArgumentException>(() => wrapper.Connect(ICalendarDataSource.DataProvider.Outlook));

                Assert.Equal(ICalendarDataSource.DataProvider.Google, wrapper.Src.Provider);
                Assert.True(wrapper.Src.IsLoggedIn());
                // Clears the static sign-in so that later tests start signed out.
                wrapper.Src.Logout();
            }
        }

        /// <summary>
        /// The handler's flag is checked straight after Disconnect, so the event is raised
        /// synchronously. The Null source that replaces Outlook names its calendar "Calendar".
        /// </summary>
        [Fact]
        public void DisconnectFallsBackToTheNullSource()
        {
            var wrapper = new DataSourceWrapper(new UserPrefs());
            wrapper.Connect(ICalendarDataSource.DataProvider.Outlook);
            var raised = false;
            wrapper.OnDisconnect += (s, e) => raised = true;

            wrapper.Disconnect();

            Assert.True(raised);
            Assert.Equal(ICalendarDataSource.DataProvider.Null, wrapper.Src.Provider);
            Assert.Equal("Calendar", wrapper.Src.Calendar.DisplayName());
        }
    }

    public class UserPrefsTests
    {
        /// <summary>
        /// Values set on one UserPrefs are read through a second instance, so they live in shared
        /// settings and not in per-instance fields. The Guid makes the device keys new on every
        /// run.
        /// </summary>
        [Fact]
        public void SettingsAndDeviceValuesReadBackAsStored()
        {
            var up = new UserPrefs();
            up.CalendarLookaheadDays = 11;
            up.CalendarEventKeywordFilters = "review|standup";
            up.CalendarDataSource = ICalendarDataSource.DataProvider.Google;
            var device = "Mic " + Guid.NewGuid();
            up.SetVAEnabled(device, false);
            up.SetRecordingThreshold(device, 0.25);

            var again = new UserPrefs();
            Assert.Equal(11, again.CalendarLookaheadDays);
            Assert.Equal("review|standup", again.CalendarEventKeywordFilters);
            Assert.Equal(ICalendarDataSource.DataProvider.Google, again.CalendarDataSource);
            Assert.False(again.GetVAEnabled(device));
            Assert.Equal(0.25, again.GetRecordingThreshold(device), 5);

            // The change made through up is seen at once through again, without a reload.
            up.SetVAEnabled(device, true);
            Assert.True(again.GetVAEnabled(device));
            // A device never stored reads back as voice activation on and threshold 0.
            Assert.True(again.GetVAEnabled("unknown " + device));
            Assert.Equal(0, again.GetRecordingThreshold("unknown " + device));
        }

        [Fact]
        public void DeviceValuesStoredInAnEarlierRunAreReadBack()
        {
            var up = new UserPrefs();
            var device = "Desk mic " + Guid.NewGuid();
            up.SetRecordingThreshold(device, 0.037);
            up.SetVAEnabled(device, false);

            // A new run has no key defined for the device.
            MynaData.Properties.Settings.Default.Properties.Remove(device + "-THRESHOLD");
            MynaData.Properties.Settings.Default.Properties.Remove(device + "-VAENABLED");

            // The per-device keys device + "-THRESHOLD" and device + "-VAENABLED" were removed
            // just above. The getters must still find the stored values without those definitions.
            Assert.Equal(0.037, up.GetRecordingThreshold(device), 5);
            Assert.False(up.GetVAEnabled(device));
        }

        /// <summary>
        /// Defaults from the app settings: subscription enforced, Google sign-in shown, the PID
        /// debug flag off, and UserDataPath naming a folder that exists.
        /// </summary>
        [Fact]
        public void AppSettingsDefaultsKeepTheSubscriptionEnforced()
        {
            var up = new UserPrefs();
            Assert.True(up.EnforceSubscription);
            Assert.True(up.GoogleSignInVisible);
            Assert.False(up.DebugWin32RecRequestPID);
            Assert.True(System.IO.Directory.Exists(up.UserDataPath));
        }
    }
}
