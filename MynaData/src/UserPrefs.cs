/*
 * Exposes application settings through properties that read from two places: read-only values come
 * from the appSettings section through ConfigurationManager, and writable user-scoped values are
 * kept in Settings.Default, where every setter saves straight away. Building an instance runs
 * Init, which may rewrite UserDataPath before anything else reads it. Per-device threshold and VA
 * values use setting names built at runtime from the device name; they are added to
 * Settings.Default as string properties when first used and then read back from the stored user
 * settings. Setting LaunchOnWindowsStartup also adds or removes a per-user Run registry value, and
 * Dump writes a selection of the current values to the shared log.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using MynaData.Properties;
using log4net;
using log4net.Repository.Hierarchy;
using log4net.Appender;
using log4net.Layout;
using log4net.Core;
using log4net.Config;

namespace MynaData
{
    /// <summary>
    /// Holds no settings data of its own: each getter reads its source on every access, so a change
    /// made through one instance shows up at once through any other instance.
    /// </summary>
    public class UserPrefs
    {

        private Config config;

        public UserPrefs()
        {
            // Init runs on every construction, so just creating a UserPrefs can change and save
            // UserDataPath.
            Init();
        }

        /*
         * Initialize appropriate configuration variables with defaults.
         */
        private void Init()
        {
            // Default the UserDataPath if not set
            string p = UserDataPath;
            // A stored path to a folder that has since been deleted fails Directory.Exists and is
            // replaced by the temp path; the setter saves it, so the old value is lost for good.
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p))
            {
                UserDataPath = Path.GetTempPath();
            }
        }

        public void Dump()
        {
            // Appsettings values are tagged [App.Config] and user settings [User.Config]; several
            // properties, such as BeepDuringRecording, AudioOnly and the per-device values, are
            // not logged. Reading ControlBarPosition here runs its screen check, so the logged
            // point can differ from the stored one.
            var log = MynaDataCommon.MynaGlobal.Log;
            log.Info(String.Format("[App.Config] GoogleSignInVisible: {0}", GoogleSignInVisible));
            log.Info(String.Format("[App.Config] EnforceSubscription: {0}", EnforceSubscription));
            log.Info("[App.Config] Myna OAuth AuthorizationEndpoint: " + AuthorizationEndpoint);
            log.Info("[App.Config] Myna OAuth TokenRequestURI: " + TokenRequestURI);
            log.Info("[App.Config] Capture Process Templates: " + CaptureProcessTemplates);
            log.Info("[App.Config] FFMPEG: " + FFMPEG);
            log.Info(String.Format("[User.Config] RecordingStartToastEnabled: {0}", RecordingStartToastEnabled));
            log.Info(String.Format("[User.Config] ControlBarPosition: {0},{1}", ControlBarPosition.X, ControlBarPosition.Y));
            log.Info(String.Format("[User.Config] RecordingStartToastSeconds: {0}", RecordingStartToastSeconds));
            log.Info(String.Format("[User.Config] CalendarLookaheadDays: {0}", CalendarLookaheadDays));
            log.Info(String.Format("[User.Config] RecordingLeadTime: {0}", RecordingLeadTime));
            log.Info(String.Format("[User.Config] MixMicrophoneLeft: {0}", MixMicrophoneLeft));
            log.Info(String.Format("[User.Config] ExtendTime: {0}", ExtendTime));
            log.Info(String.Format("[User.Config] ExtendLeadTime: {0}", ExtendLeadTime));
            log.Info(String.Format("[User.Config] ShowAllFilter: {0}", ShowAllFilter));
            log.Info("[User.Config] CalendarEventCategoryFilters: " + CalendarEventCategoryFilters);
            log.Info("[User.Config] CalendarEventKeywordFilters: " + CalendarEventKeywordFilters);
            log.Info("[User.Config] DefaultLanguage: " + DefaultLanguage);
            log.Info(String.Format("[User.Config] CalendarDataSource: {0}", CalendarDataSource));
            log.Info("[User.Config] MicrophoneDeviceName: " + MicrophoneDeviceName);
            log.Info("[User.Config] SpeakerDeviceName: " + SpeakerDeviceName);
            log.Info(String.Format("[User.Config] Downsample 8K: {0}", Downsample8K));
            log.Info(String.Format("[User.Config] DebugMode: {0}", DebugMode));
        }

        /// <summary>
        /// A missing or empty entry gives true; otherwise only "true" in any letter case gives
        /// true, so "yes" or "1" gives false.
        /// </summary>
        public bool GoogleSignInVisible => 
            string.IsNullOrEmpty(ConfigurationManager.AppSettings["google_sign_in_visible"])
                ? true
                : ConfigurationManager.AppSettings["google_sign_in_visible"].ToLower() == "true"
            ;

        /// <summary>
        /// These string entries return null when the key is absent from appSettings, and callers
        /// get that null as is.
        /// </summary>
        public string CaptureProcessTemplates =>
            ConfigurationManager.AppSettings["capture_processes"];

        /// <summary>
        /// The default here works the other way from GoogleSignInVisible: only a missing key gives
        /// true by default, and any value but "false" in any letter case, including an empty string
        /// or "no", also gives true.
        /// </summary>
        public bool EnforceSubscription =>
            ConfigurationManager.AppSettings["enforce_subscription"] == null
                ? true
                : ConfigurationManager.AppSettings["enforce_subscription"].ToLower() != "false"
            ;

        /// <summary>
        /// A missing key gives false, and only "true" in any letter case turns it on.
        /// </summary>
        public bool DebugWin32RecRequestPID =>
            (ConfigurationManager.AppSettings["debug_win32rec_request_pid"] == null)
                ? false
                : (ConfigurationManager.AppSettings["debug_win32rec_request_pid"].ToLower() == "true")
            ;

        public string FFMPEG =>
            ConfigurationManager.AppSettings["ffmpeg"];

        public string AuthorizationEndpoint =>
            ConfigurationManager.AppSettings["authorization_endpoint"];

        public string TokenRequestURI =>
            ConfigurationManager.AppSettings["token_request_uri"];

        /// <summary>
        /// A fixed value with no leading dot that configuration cannot change.
        /// </summary>
        public string GeneratedExtension => "myna";


        /// <summary>
        /// This setter and every other setter in the class saves the whole Settings.Default at
        /// once, so each assignment writes the user settings store.
        /// </summary>
        public bool RecordingStartToastEnabled
        {
            get
            {
                return Settings.Default.RecordingStartToastEnabled;
            }
            set
            {
                Settings.Default.RecordingStartToastEnabled = value;
                Settings.Default.Save();
            }
        }

        public bool BeepDuringRecording
        {
            get
            {
                return Settings.Default.BeepDuringRecording;
            }
            set
            {
                Settings.Default.BeepDuringRecording = value;
                Settings.Default.Save();
            }
        }

        public bool AutoRecordingMeetings
        {
            get
            {
                return Settings.Default.AutoRecordingMeetings;
            }
            set
            {
                Settings.Default.AutoRecordingMeetings = value;
                Settings.Default.Save();
            }
        }

        public bool AudioOnly
        {
            get
            {
                return Settings.Default.AudioOnly;
            }
            set
            {
                Settings.Default.AudioOnly = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The setting is saved before the registry is touched, so if the registry write fails the
        /// saved flag stays true even though no Run entry exists.
        /// </summary>
        public bool LaunchOnWindowsStartup
        {
            get
            {
                return Settings.Default.LaunchOnWinStart;
            }
            set
            {
                Settings.Default.LaunchOnWinStart = value;
                Settings.Default.Save();

                // Create Windows registry entry to launch application on start
                // Registry tool at: https://msdn.microsoft.com/en-us/library/microsoft.win32.registry.currentuser(v=vs.110).aspx
                try
                {
                    Microsoft.Win32.RegistryKey key;
                    // Opened for writing under the current user's hive; if the subkey is missing,
                    // OpenSubKey returns null and nothing is written.
                    key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (key != null)
                    {
                        if (value)
                        {
                            // The value holds the executable path taken from
                            // MynaGlobal.FullExePath, and an earlier value with the same name is
                            // overwritten.
                            key.SetValue("MynaRecorder", MynaDataCommon.MynaGlobal.FullExePath, Microsoft.Win32.RegistryValueKind.String);
                            key.Close();
                        }
                        else
                        {
                            // An absent value is no error, so the key is still closed below.
                            key.DeleteValue("MynaRecorder", false);
                        }
                        key.Close();
                    }
                }
                catch (Exception e)
                {
                    // Registry errors are logged and not rethrown, so callers of the setter never
                    // see them.
                    MynaDataCommon.MynaGlobal.Log.Error ("Exception writing to registry: " + e.Message);
                }

            }
        }

        /// <summary>
        /// The position is stored as an integer System.Drawing.Point and returned as a WPF point,
        /// and it is only used if some current screen still contains it.
        /// </summary>
        public System.Windows.Point ControlBarPosition
        {
            get
            {
                System.Drawing.Point storedLocation = MynaData.Properties.Settings.Default.ControlBarPosition;

                // Validate location
                Screen[] screens = Screen.AllScreens;
                bool foundScreen = false;

                // The loop does not stop at the first match; one screen whose working area holds
                // the point is enough. Rectangle.Contains leaves out the right and bottom edges,
                // so a point exactly on those edges counts as off-screen.
                for ( int i=0; i < screens.Length; i++ )
                {
                    if ( screens[i].WorkingArea.Contains(storedLocation) )
                    {
                        foundScreen = true;
                    }
                }

                if (foundScreen)
                {
                    return new System.Windows.Point(storedLocation.X, storedLocation.Y);
                }

                // If no screen matches, the bar is placed 10 pixels inside the first screen's
                // working area, for example (10,10) when that area starts at (0,0); this fallback
                // is returned but not saved.
                return new System.Windows.Point(screens[0].WorkingArea.X + 10, screens[0].WorkingArea.Y + 10);
            }
            set
            {
                // Math.Round rounds halves to the even integer by default, so 10.5 is stored as 10
                // and 11.5 as 12.
                System.Drawing.Point newLocation = new System.Drawing.Point((int)Math.Round(value.X), (int)Math.Round(value.Y));
                Settings.Default.ControlBarPosition = newLocation;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// These integer settings are stored without any range check, so zero or negative values
        /// are saved as given.
        /// </summary>
        public int RecordingStartToastSeconds
        {
            get { return Settings.Default.RecordingStartToastSeconds; }
            set
            {
                Settings.Default.RecordingStartToastSeconds = value;
                Settings.Default.Save();
            }
        }
            
        public int CalendarLookaheadDays
        {
            get { return Settings.Default.CalendarLookaheadDays; }
            set
            {
                Settings.Default.CalendarLookaheadDays = value;
                Settings.Default.Save();
            }
        }

        public int RecordingLeadTime
        {
            get { return Settings.Default.RecordingLeadTime; }
            set
            {
                Settings.Default.RecordingLeadTime = value;
                Settings.Default.Save();
            }
        }

        public bool MixMicrophoneLeft
        {
            get { return Settings.Default.MixMicrophoneLeft; }
            set
            {
                Settings.Default.MixMicrophoneLeft = value;
                Settings.Default.Save();
            }
        }

        public int ExtendTime
        {
            get { return Settings.Default.ExtendTime; }
            set
            {
                Settings.Default.ExtendTime = value;
                Settings.Default.Save();
            }
        }

        public int ExtendLeadTime
        {
            get { return Settings.Default.ExtendLeadTime; }
            set
            {
                Settings.Default.ExtendLeadTime = value;
                Settings.Default.Save();
            }
        }

        public bool ShowAllFilter
        {
            get { return Settings.Default.ShowAllFilter; }
            set
            {
                Settings.Default.ShowAllFilter = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The setter does not check that the folder exists; that check only runs in Init when the
        /// next instance is built.
        /// </summary>
        public string UserDataPath
        {
            get { return Settings.Default.UserDataPath; }
            set
            {
                Settings.Default.UserDataPath = value;
                Settings.Default.Save();
            }
        }

        public string CalendarEventCategoryFilters
        {
            get
            {
                return Settings.Default.CalendarEventCategoryFilters;
            }
            set
            {
                Settings.Default.CalendarEventCategoryFilters = value;
                Settings.Default.Save();
            }
        }

        public string DefaultLanguage
        {
            get { return Settings.Default.DefaultLanguage; }
            set
            {
                Settings.Default.DefaultLanguage = value;
                Settings.Default.Save();
            }
        }

        public bool EnableTranscription
        {
            get { return Settings.Default.EnableTranscription; }
            set
            {
                Settings.Default.EnableTranscription = value;
                Settings.Default.Save();
            }
        }

        public string DefaultTranscriptionModel
        {
            get { return Settings.Default.DefaultTranscriptionModel; }
            set
            {
                Settings.Default.DefaultTranscriptionModel = value;
                Settings.Default.Save();
            }
        }

        public string DefaultTranscriptionStartTime
        {
            get { return Settings.Default.DefaultTranscriptionStartTime; }
            set
            {
                Settings.Default.DefaultTranscriptionStartTime = value;
                Settings.Default.Save();
            }
        }

        public MynaDataCommon.ICalendarDataSource.DataProvider CalendarDataSource
        {
            get
            {
                try
                {
                    string svalue = Settings.Default.CalendarDataSource;
                    // An unset source falls back to Outlook. Text that Enum.Parse rejects,
                    // including a case mismatch, returns Null instead of throwing.
                    if (string.IsNullOrEmpty(svalue))
                        svalue = MynaDataCommon.ICalendarDataSource.DataProvider.Outlook.ToString();

                    // Enum.Parse also accepts numeric text, so a stored "1" becomes the member
                    // whose value is 1, and a number that matches no member still parses and does
                    // not fall back to Null.
                    return (MynaDataCommon.ICalendarDataSource.DataProvider)Enum.Parse(typeof(MynaDataCommon.ICalendarDataSource.DataProvider), svalue);
                }
                catch
                {
                    return MynaDataCommon.ICalendarDataSource.DataProvider.Null;
                }
            }
            set
            {
                // Stored as the member name, which is the text the getter parses back.
                Settings.Default.CalendarDataSource = value.ToString();
                Settings.Default.Save();
            }
        }

        public string CalendarEventKeywordFilters
        {
            get
            {
                return Settings.Default.CalendarEventKeywordFilters;
            }
            set
            {
                Settings.Default.CalendarEventKeywordFilters = value;
                Settings.Default.Save();
            }
        }

        public string CalendarEventNegativeFilters
        {
            get
            {
                return Settings.Default.CalendarEventNegativeFilters;
            }
            set
            {
                Settings.Default.CalendarEventNegativeFilters = value;
                Settings.Default.Save();
            }
        }

        public string MicrophoneDeviceName
        {
            get { return Settings.Default.MicrophoneDeviceName; }
            set
            {
                Settings.Default.MicrophoneDeviceName = value;
                Settings.Default.Save();
            }
        }

        public string SpeakerDeviceName
        {
            get { return Settings.Default.SpeakerDeviceName; }
            set
            {
                Settings.Default.SpeakerDeviceName = value;
                Settings.Default.Save();
            }
        }

        public bool CalendarReadWrite
        {
            get { return Settings.Default.CalendarReadwrite; }
            set
            {
                Settings.Default.CalendarReadwrite = value;
                Settings.Default.Save();
            }
        }

        public bool Downsample8K
        {
            get { return Settings.Default.Downsample8K; }
            set
            {
                Settings.Default.Downsample8K = value;
                Settings.Default.Save();
            }
        }

        public bool MixMp3Mono
        {
            get { return Settings.Default.MixMp3Mono; }
            set
            {
                Settings.Default.MixMp3Mono = value;
                Settings.Default.Save();
            }
        }

        public bool DebugMode
        {
            get { return Settings.Default.DebugMode; }
            set
            {
                Settings.Default.DebugMode = value;
                Settings.Default.Save();
            }
        }


        /// <summary>
        /// The Settings indexer throws for a name that is not defined on this Settings instance, so
        /// true means the property is defined in this run, not that a value has been stored for it.
        /// </summary>
        private static bool UserConfigKeyExists(string key)
        {
            try
            {
                var dontcare = MynaData.Properties.Settings.Default[key];
                return true;
            }
            catch
            {
                // ignore - just indicates the value not present
                return false;
            }
        }

        /// <summary>
        /// Defines a string property under the given name, scoped to the user and served by the
        /// local file provider. Reload then loads any value saved under that name in an earlier
        /// run. Reload also drops in-memory changes that have not been saved, which is harmless
        /// here because every setter in the class saves at once. Adding a name that already exists
        /// would fail, which is why callers check first.
        /// </summary>
        private static void CreateKey(string keyname)
        {
            var provider = MynaData.Properties.Settings.Default.Providers["LocalFileSettingsProvider"];
            var prop = new SettingsProperty(keyname) { PropertyType = typeof(string) };
            prop.Attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            prop.Provider = provider;
            prop.SerializeAs = SettingsSerializeAs.String;
            MynaData.Properties.Settings.Default.Properties.Add(prop);
            MynaData.Properties.Settings.Default.Reload();
        }

        /// <summary>
        /// Any failure while creating, setting or saving the key is swallowed, so a value that was
        /// not saved leaves no trace and no log entry.
        /// </summary>
        private static void AddOrUpdateUserConfigDynamicSetting(string key, string val)
        {
            try
            {
                if (!(UserConfigKeyExists(key)))
                {
                    CreateKey(key);
                }
                // Assigning through the indexer needs the property to be defined first, which the
                // check above makes sure of.
                MynaData.Properties.Settings.Default[key] = val;
                MynaData.Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        public Double GetRecordingThreshold(String devicename)
        {
            double threshold;

            // A key not defined yet in this run is defined, which reloads its stored value.
            string key = ThresholdKey(devicename);
            if ( !UserConfigKeyExists(key) )
                CreateKey(key);

            // A missing value, an empty string or unparsable text all read back as 0. Parsing is
            // done with the current culture.
            if (!double.TryParse(MynaData.Properties.Settings.Default[key] as string, out threshold))
            {
                threshold = 0;
            }
            return threshold;
        }

        /// <summary>
        /// A device with no stored value, or with an empty one, counts as enabled; otherwise only
        /// "true" in any letter case enables it.
        /// </summary>
        public bool GetVAEnabled(String devicename)
        {
            string key = VAKey(devicename);
            if (!UserConfigKeyExists(key))
                CreateKey(key);

            string s = MynaData.Properties.Settings.Default[key] as string;
            if (string.IsNullOrEmpty(s))
                return true;
            return (s.ToLower() == "true");
        }


        public void SetRecordingThreshold (String devicename, Double value)
        {
            // Double.ToString uses the current culture, which matches the culture-dependent
            // double.TryParse in GetRecordingThreshold as long as the culture does not change
            // between runs.
            AddOrUpdateUserConfigDynamicSetting(ThresholdKey(devicename), value.ToString ());
        }

        /// <summary>
        /// Writes lowercase "true" or "false", which GetVAEnabled reads back.
        /// </summary>
        public void SetVAEnabled (String devicename, bool state)
        {
            AddOrUpdateUserConfigDynamicSetting(VAKey(devicename), state ? "true" : "false");
        }

        /// <summary>
        /// A device named "Mic A" gives the setting name "Mic A-VAENABLED"; a null device name
        /// gives just "-VAENABLED", so all null names share one setting.
        /// </summary>
        private String VAKey(String devicename)
        {
            return devicename + "-VAENABLED";
        }

        /// <summary>
        /// Built the same way as VAKey with a different suffix, so each device has separate
        /// threshold and VA settings, for example "Mic A-THRESHOLD".
        /// </summary>
        private String ThresholdKey(String devicename)
        {
            return devicename + "-THRESHOLD";
        }

    }
}
