/*
 * Backs the settings page. Almost every property proxies one field of MainVM.UserPreferences: the
 * getter reads it, and the setter writes it and raises its own change event only when the value
 * differs. The three option dictionaries, loaded once in the constructor, supply the combo box
 * lists and turn a stored key back into an option object. Several setters reach into other view
 * models: auto-recording starts or stops the home page process, and filter edits make the calendar
 * re-evaluate its events. Download opens a progress window, and that window's flag event is
 * written back to MainVM. Returning sends a HomePage navigation that carries ViewHint.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MynaRecorder.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Settings page; every property reads and writes MainVM.UserPreferences directly, so changes
    /// apply at once.
    /// </summary>
    class SettingsViewModel : ViewModelBase, IView
    {
        public const string ViewName = "AppSettings";
        /// <summary>
        /// Sent to the home page on return so it reloads settings.
        /// </summary>
        public const string ViewHint = "REFRESH_SETTINGS";

        /// <summary>
        /// All persistent state lives here; this class itself keeps only the option dictionaries.
        /// </summary>
        private MainWindowViewModel MainVM { get; set; }
        public ICommand ReturnCommand { get; private set; }

        public ICommand DownloadCommand { get; private set; }

        /// <summary>
        /// Keyed by each option's Key, the same string stored in the preferences; set in the
        /// constructor.
        /// </summary>
        public Dictionary<string, Language> _languageOptions;
        public Dictionary<string, TranscriptionModel> _transcriptionModelOptions;
        public Dictionary<string, TranscriptionStartTime> _transcriptionStartTimeOptions;

        public SettingsViewModel(MainWindowViewModel mainVM) {

            MainVM = mainVM;
            ReturnCommand = new RelayCommand(() => NavigateHome());
            DownloadCommand = new RelayCommand(() => Download());
            _languageOptions = Language.AllLanguages();
            _transcriptionModelOptions = TranscriptionModel.AllTranscriptionModels();
            _transcriptionStartTimeOptions = TranscriptionStartTime.AllTranscriptionStartTimes();
            
        }

        /// <summary>
        /// When Whisper is not installed, the download starts without asking.
        /// </summary>
        private void Download()
        {
            // Asks before downloading again; answering No leaves everything unchanged.
            if (MainVM.whisper_is_installed)
            {
                if (MessageBox.Show("Whisper installed already. Would you like to download again?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }
            // A new window is created for each download; nothing here keeps a reference to it.
            var newdownloadLmd = new Views.DownloadProgressWindow();
            // Subscribed before StartDownload so the first flag change is not missed.
            newdownloadLmd.OnUpdateDownloadFlag += UpdateDownloadFlag;
            newdownloadLmd.StartDownload();
            // Show is non-modal, so Download returns while the window stays open.
            newdownloadLmd.Show();
        }
        /// <summary>
        /// Stores the window's flag on MainVM; the button text itself is computed from
        /// whisper_is_installed, not from this flag.
        /// </summary>
        private void UpdateDownloadFlag(object sender, bool flg)
        {
            MainVM.is_downloading_whisper = flg;
            RaisePropertyChanged("DownloadButtonText");
        }
        /// <summary>
        /// The hint lets the home page tell this return apart from other navigation.
        /// </summary>
        private void NavigateHome() {
            Messenger.Default.Send<NavigateMessage>(new NavigateMessage("HomePage", ViewHint));
        }

        /// <summary>
        /// Raises the properties that other pages may have changed while this page was hidden; the
        /// other properties are not refreshed here.
        /// </summary>
        public void Activated(object state) {
            RaisePropertyChanged("CalLookahead");
            RaisePropertyChanged("RecordingLeadTime");
            RaisePropertyChanged("ExtendLeadTime");
            RaisePropertyChanged("UseToast");
            RaisePropertyChanged("ToastLeadTime");
            RaisePropertyChanged("CategoryFilters");
            RaisePropertyChanged("KeywordFilters");
            RaisePropertyChanged("NegativeFilters");
            RaisePropertyChanged("MixMicrophoneLeft");
            RaisePropertyChanged("Downsample8K");
            RaisePropertyChanged("MixMp3Mono");
        }

        /// <summary>
        /// The setter compares against the getter, so the comparison is always with the stored
        /// preference.
        /// </summary>
        public int CalLookahead {
            get => MainVM.UserPreferences.CalendarLookaheadDays;
            set {
                if(value != CalLookahead) {
                    MainVM.UserPreferences.CalendarLookaheadDays = value;
                    RaisePropertyChanged("CalLookahead");
                }
            }
        }

        /// <summary>
        /// Same pattern as CalLookahead: writes and raises only on change.
        /// </summary>
        public int RecordingLeadTime {
            get => MainVM.UserPreferences.RecordingLeadTime;
            set {
                if(value != RecordingLeadTime) {
                    MainVM.UserPreferences.RecordingLeadTime = value;
                    RaisePropertyChanged("RecordingLeadTime");
                }
            }
        }

        /// <summary>
        /// Same pattern as CalLookahead.
        /// </summary>
        public int ExtendLeadTime {
            get => MainVM.UserPreferences.ExtendLeadTime;
            set {
                if(value != ExtendLeadTime) {
                    MainVM.UserPreferences.ExtendLeadTime = value;
                    RaisePropertyChanged("ExtendLeadTime");
                }
            }
        }


        public bool? MixMicrophoneLeft {
            get => MainVM.UserPreferences.MixMicrophoneLeft;
            set {
                // Null from a three-state checkbox is ignored, so the stored value always stays a
                // plain bool. The same holds for the other bool? properties.
                if(value != null && value.Value != MixMicrophoneLeft) {
                    MainVM.UserPreferences.MixMicrophoneLeft = value.Value;
                    RaisePropertyChanged("MixMicrophoneLeft");
                }
            }
        }


        public bool? Downsample8K {
            get => MainVM.UserPreferences.Downsample8K;
            set {
                if (value != null && value.Value != Downsample8K) {
                    MainVM.UserPreferences.Downsample8K = value.Value;
                    RaisePropertyChanged("Downsample8K");
                }
            }
        }


        public bool? MixMp3Mono {
            get => MainVM.UserPreferences.MixMp3Mono;
            set {
                if (value != null && value.Value != MixMp3Mono) {
                    MainVM.UserPreferences.MixMp3Mono = value.Value;
                    RaisePropertyChanged("MixMp3Mono");
                }
            }
        }


        /// <summary>
        /// Not among the properties refreshed in Activated.
        /// </summary>
        public bool? LaunchOnWin {
            get => MainVM.UserPreferences.LaunchOnWindowsStartup;
            set {
                if(value != null && value.Value != LaunchOnWin) {
                    MainVM.UserPreferences.LaunchOnWindowsStartup = value.Value;
                    RaisePropertyChanged("LaunchOnWin");
                }
            }
        }


        public bool? BeepDuringRecording {
            get => MainVM.UserPreferences.BeepDuringRecording;
            set {
                if(value != null && value.Value != BeepDuringRecording) {
                    MainVM.UserPreferences.BeepDuringRecording = value.Value;
                    RaisePropertyChanged("BeepDuringRecording");
                }
            }
        }
        /// <summary>
        /// The preference is written and raised before the process is started or stopped.
        /// </summary>
        public bool? AutoRecordingMeetings
        {
            get => MainVM.UserPreferences.AutoRecordingMeetings;
            set
            {
                if (value != null && value.Value != AutoRecordingMeetings)
                {
                    MainVM.UserPreferences.AutoRecordingMeetings = value.Value;
                    RaisePropertyChanged("AutoRecordingMeetings");
                    // Turning the option on or off starts or stops the home page's auto-recording
                    // process at once, and only when the value really changes.
                    if (value.Value)
                    {
                        MainVM.HomePageVM.startAutoRecodingProcess();
                    }
                    else {
                        MainVM.HomePageVM.stopAutoRecordingProcess();
                    }
                }
            }
        }

        public bool? AudioOnly
        {
            get => MainVM.UserPreferences.AudioOnly;
            set
            {
                if (value != null && value.Value != AudioOnly)
                {
                    MainVM.UserPreferences.AudioOnly = value.Value;
                    RaisePropertyChanged("AudioOnly");
                }
            }
        }

        /// <summary>
        /// The getter returns the entry found in _languageOptions, so the combo box selection
        /// matches one item in LanguageOptions.
        /// </summary>
        public Language DefaultLanguage {
            // An unknown or stale stored key falls back to the resource default; that default key
            // must exist in the list or the indexer throws.
            get => _languageOptions.ContainsKey(MainVM.UserPreferences.DefaultLanguage)
                    ? _languageOptions[MainVM.UserPreferences.DefaultLanguage]
                    : _languageOptions[Properties.Resources.DefaultLanguage];
            set {
                if(value != null) {
                    // No change event is raised here; the getter reads the preference again on the
                    // next binding update.
                    MainVM.UserPreferences.DefaultLanguage = value.Key;
                }
            }
        }


        /// <summary>
        /// Builds a new list on each read, in the dictionary's enumeration order.
        /// </summary>
        public List<Language> LanguageOptions {
            get { return _languageOptions.Values.ToList(); }
        }


        /// <summary>
        /// Refreshed in Activated along with ToastLeadTime.
        /// </summary>
        public bool? UseToast {
            get => MainVM.UserPreferences.RecordingStartToastEnabled;
            set {
                if(value != null && value.Value != UseToast) {
                    MainVM.UserPreferences.RecordingStartToastEnabled = value.Value;
                    RaisePropertyChanged("UseToast");
                }
            }
        }

        /// <summary>
        /// The stored value is RecordingStartToastSeconds; no range is checked here.
        /// </summary>
        public int ToastLeadTime {
            get => MainVM.UserPreferences.RecordingStartToastSeconds;
            set {
                if(value != ToastLeadTime) {
                    MainVM.UserPreferences.RecordingStartToastSeconds = value;
                    RaisePropertyChanged("ToastLeadTime");
                }
            }
        }


        /// <summary>
        /// Preferences store filters as one pipe-separated string; the list box shows one filter
        /// per line. Example: "a|b" is shown as "a", "b" on two lines.
        /// </summary>
        private static string ListBoxFormat(string pipes) {
            // The stored string must not be null, since Replace is called on it.
            return pipes.Replace("|", Environment.NewLine);
        }


        /// <summary>
        /// Reverses ListBoxFormat; a pipe typed inside a filter becomes a separator.
        /// </summary>
        private static string FromListBoxFormat(string lbftmt) {
            // Only Environment.NewLine is turned back into a pipe; on Windows "a\r\nb" becomes
            // "a|b", but a lone "\n" stays inside the filter.
            return lbftmt.Replace(Environment.NewLine, "|");
        }

        /// <summary>
        /// The comparison is done in stored form, so text that converts to the same pipe string
        /// changes nothing and triggers no update.
        /// </summary>
        public string CategoryFilters {
            get => ListBoxFormat(MainVM.UserPreferences.CalendarEventCategoryFilters);
            set {
                string preffmt = FromListBoxFormat(value);

                if(preffmt != MainVM.UserPreferences.CalendarEventCategoryFilters) {
                    MainVM.UserPreferences.CalendarEventCategoryFilters = preffmt;
                    RaisePropertyChanged("CategoryFilters");
                    // Filter changes alter which events are recorded, so the calendar re-evaluates
                    // each event's recording status.
                    MainVM.CalendarVM.UpdateRecordingStatus();
                }
            }
        }

        /// <summary>
        /// Same conversion and recording-status update as CategoryFilters.
        /// </summary>
        public string KeywordFilters {
            get => ListBoxFormat(MainVM.UserPreferences.CalendarEventKeywordFilters);
            set {
                string preffmt = FromListBoxFormat(value);

                if (preffmt != MainVM.UserPreferences.CalendarEventKeywordFilters) {
                    MainVM.UserPreferences.CalendarEventKeywordFilters = preffmt;
                    RaisePropertyChanged("KeywordFilters");
                    MainVM.CalendarVM.UpdateRecordingStatus();
                }
            }
        }

        /// <summary>
        /// Same conversion and recording-status update as CategoryFilters.
        /// </summary>
        public string NegativeFilters {
            get => ListBoxFormat(MainVM.UserPreferences.CalendarEventNegativeFilters);
            set {
                string preffmt = FromListBoxFormat(value);

                if (preffmt != MainVM.UserPreferences.CalendarEventNegativeFilters) {
                    MainVM.UserPreferences.CalendarEventNegativeFilters = preffmt;
                    RaisePropertyChanged("NegativeFilters");
                    MainVM.CalendarVM.UpdateRecordingStatus();
                }
            }
        }

        /// <summary>
        /// Setting null is ignored, and no change event is raised here.
        /// </summary>
        public TranscriptionModel DefaultTranscriptionModel
        {
            // Same fallback rule as DefaultLanguage: the resource default key must be present.
            get => _transcriptionModelOptions.ContainsKey(MainVM.UserPreferences.DefaultTranscriptionModel)
                    ? _transcriptionModelOptions[MainVM.UserPreferences.DefaultTranscriptionModel]
                    : _transcriptionModelOptions[Properties.Resources.DefaultTranscriptionModel];
            set
            {
                if (value != null)
                {
                    MainVM.UserPreferences.DefaultTranscriptionModel = value.Key;
                }
            }
        }


        /// <summary>
        /// A new list on each read, in dictionary order.
        /// </summary>
        public List<TranscriptionModel> TranscriptionModelOptions
        {
            get { return _transcriptionModelOptions.Values.ToList(); }
        }

        public TranscriptionStartTime DefaultTranscriptionStartTime
        {
            // Same fallback rule as DefaultLanguage: the resource default key must be present.
            get => _transcriptionStartTimeOptions.ContainsKey(MainVM.UserPreferences.DefaultTranscriptionStartTime)
                    ? _transcriptionStartTimeOptions[MainVM.UserPreferences.DefaultTranscriptionStartTime]
                    : _transcriptionStartTimeOptions[Properties.Resources.DefaultTranscriptionStartTime];
            set
            {
                if (value != null)
                {
                    MainVM.UserPreferences.DefaultTranscriptionStartTime = value.Key;
                }
            }
        }


        /// <summary>
        /// A new list on each read, in dictionary order.
        /// </summary>
        public List<TranscriptionStartTime> TranscriptionStartTimeOptions
        {
            get { return _transcriptionStartTimeOptions.Values.ToList(); }
        }

        /// <summary>
        /// Not refreshed in Activated; it is raised only by its own setter.
        /// </summary>
        public bool? EnableTranscription
        {
            get => MainVM.UserPreferences.EnableTranscription;
            set
            {
                if (value != null && value.Value != EnableTranscription)
                {
                    MainVM.UserPreferences.EnableTranscription = value.Value;
                    RaisePropertyChanged("EnableTranscription");
                }
            }
        }

        /// <summary>
        /// Depends only on whisper_is_installed.
        /// </summary>
        public String DownloadButtonText
        {
            get
            {
                // Raised again when a download starts or ends.
                if (MainVM.whisper_is_installed)
                {
                    return "Whisper installed";
                }
                return "Download Whisper";
            }
        }



        /// <summary>
        /// Always Visible, whatever the state.
        /// </summary>
        public Visibility RecAuditVisible => Visibility.Visible;

        /// <summary>
        /// Always returns 3.
        /// </summary>
        public int AutoRecordingRow
        {
            get
            {
                return 3;
            }
        }
    }
}
