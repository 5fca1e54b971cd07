using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MynaDataCommon;
using MynaRecorder.Recording;
using MynaRecorder.Subscription;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Home page and the program's main job: a one-second timer asks the calendar for the next or
    /// current event, records it while it is current, and stops it at its scheduled end. The
    /// control bar and its popups bind to this view model.
    /// </summary>
    class HomePageViewModel : ViewModelBase, IView
    {
        public const string ViewName = "HomePage";

        /// <summary>
        /// Images shared with ControlBarViewModel, which fills it in its constructor.
        /// </summary>
        public Dictionary<int, BitmapImage> ImageBin { get; private set; } = new Dictionary<int, BitmapImage>();
        public MainWindowViewModel MainVM { get; private set; }
        internal ControlBarViewModel CBVM { get; private set; }

        /// <summary>
        /// Null when nothing is recording; a new one is built for each recording.
        /// </summary>
        public RecordingManager RecordingMgr { get; private set; }

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private bool _polling;
        private bool _starting;
        private CalendarEvent _active;

        /// <summary>
        /// The last event refused for want of a subscription, so the refusal is shown once per
        /// event rather than every tick.
        /// </summary>
        private CalendarEvent _refused;

        /// <summary>
        /// Assigned by ControlBarViewModel.
        /// </summary>
        public ICommand ToggleControlBarCommand { get; set; }
        public ICommand CtrlBarToggleMicCommand { get; set; }
        public ICommand CtrlBarToggleSpeakerCommand { get; set; }
        public ICommand CtrlBarExtendCommand { get; set; }
        public ICommand CtrlBarBookmarkCommand { get; set; }
        public ICommand CtrlBarMonitorCommand { get; set; }
        public ICommand CtrlBarPauseCommand { get; set; }
        public ICommand CtrlBarStopCommand { get; set; }
        public ICommand CtrlBarSettingsCommand { get; set; }
        public ICommand CtrlBarHideCommand { get; set; }
        public ICommand CtrlBarTrashCommand { get; set; }

        public ICommand AdHocRecordCommand { get; private set; }
        public ICommand CalendarCommand { get; private set; }
        public ICommand AppSettingsCommand { get; private set; }
        public ICommand DeviceSettingsCommand { get; private set; }
        public ICommand AccountCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }
        public ICommand PostProductionCommand { get; private set; }

        public HomePageViewModel(MainWindowViewModel mainVM)
        {
            MainVM = mainVM;
            CBVM = new ControlBarViewModel(this);
            CBVM.ExtendLeadTime = MainVM.UserPreferences.ExtendLeadTime;

            AdHocRecordCommand = new RelayCommand(() => AdHocRecord());
            // The calendar is fetched only on "REFRESH"; it is asked for while nothing is loaded.
            CalendarCommand = new RelayCommand(() => Navigate(CalendarViewModel.ViewName, MainVM.DataSource.Src.Calendar.Count == 0 ? "REFRESH" : null));
            AppSettingsCommand = new RelayCommand(() => Navigate(SettingsViewModel.ViewName));
            DeviceSettingsCommand = new RelayCommand(() => Navigate(DeviceSettingsViewModel.ViewName));
            AccountCommand = new RelayCommand(() => Navigate(AccountViewModel.ViewName));
            AboutCommand = new RelayCommand(() => Navigate(AboutViewModel.ViewName));
            PostProductionCommand = new RelayCommand(() => Navigate(PostProductionViewModel.ViewName));

            _timer.Tick += Timer_Tick;
            Messenger.Default.Register<ShuttingDownMessage>(this, m => ShuttingDown());

            if (MainVM.UserPreferences.AutoRecordingMeetings)
            {
                startAutoRecodingProcess();
            }
        }

        private static void Navigate(string viewName, object state = null)
        {
            Messenger.Default.Send(new NavigateMessage(viewName, state));
        }

        public CalendarEvent GetActiveMeeting()
        {
            return _active;
        }

        public RecordingManager GetRecManager()
        {
            return RecordingMgr;
        }

        public VideoManager GetVideoManager()
        {
            return RecordingMgr?.VideoMgr;
        }

        public void RPP(string name)
        {
            RaisePropertyChanged(name);
        }

        private static readonly string[] RecordingBoundProperties =
        {
            "CtrlBarMicImage", "CtrlBarSpeakerImage", "CtrlBarPauseImage", "CtrlBarSettingsImage",
            "CtrlBarMonitorImage", "ExtendButtonVisible", "ExtendButtonBorderVisibility",
            "CtrlBarActiveMeetingTitle", "CtrlBarElapsedTime", "CtrlBarTimeLeft", "TicksOdd",
            "NextMeetingTitle", "NextMeetingTime", "RecordingStateText", "RecordingVisibility", "IdleVisibility",
            "MonitorButtonVisible"
        };

        /// <summary>
        /// Raises every property of the bar and the page that depends on the recording.
        /// </summary>
        public void RaiseRecordingPropertyChanges()
        {
            foreach (var name in RecordingBoundProperties)
            {
                RaisePropertyChanged(name);
            }
        }

        public bool IsPaused => RecordingMgr != null && RecordingMgr.IsPaused;

        public void PauseToggle()
        {
            if (RecordingMgr == null)
            {
                return;
            }

            if (RecordingMgr.IsPaused)
            {
                RecordingMgr.UnPause();
            }
            else
            {
                RecordingMgr.Pause();
            }
            RaisePropertyChanged("CtrlBarPauseImage");
        }

        public Point ControlBarPos => MainVM.UserPreferences.ControlBarPosition;

        /// <summary>
        /// Turns calendar polling on; called by Settings and at start when auto-recording is set.
        /// </summary>
        public void startAutoRecodingProcess()
        {
            _polling = true;
            UpdateTimer();
            RaisePropertyChanged("RecordingStateText");
        }

        /// <summary>
        /// Turns calendar polling off; a recording in progress goes on until it is stopped.
        /// </summary>
        public void stopAutoRecordingProcess()
        {
            _polling = false;
            UpdateTimer();
            RaisePropertyChanged("RecordingStateText");
        }

        /// <summary>
        /// The timer runs while polling is on or a recording needs its ticks.
        /// </summary>
        private void UpdateTimer()
        {
            _timer.IsEnabled = _polling || _active != null;
        }

        public void Activated(object state)
        {
            if (state != null && state.ToString() == SettingsViewModel.ViewHint)
            {
                CBVM.ExtendLeadTime = MainVM.UserPreferences.ExtendLeadTime;
            }
            RaiseRecordingPropertyChanges();
        }

        /// <summary>
        /// While recording: refreshes the bar, offers an extension and stops at the scheduled end.
        /// Otherwise: sends the start notice once and starts the event when it becomes current.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // A start shows dialogs, which let ticks run; they must not start the event again.
            if (_starting)
            {
                return;
            }

            if (_active != null)
            {
                if (_active.PassedEndTime)
                {
                    StopRecording(true, false);
                    return;
                }
                CBVM.ExtendWait(_active);
                CBVM.HandleExtension(_active);
                RaiseRecordingPropertyChanges();
                return;
            }

            var up = MainVM.UserPreferences;
            // Set by the audio device notifications; the chosen devices are checked again here.
            var devices = MainVM.DeviceSettingsVM;
            if (devices.DeviceStateChangeAlertFlag)
            {
                devices.DeviceStateChangeAlertFlag = false;
                int missing = devices.DeviceStateChange(up);
                // An empty name is the system default, which is never in the lists: only a chosen
                // device that is gone is warned of.
                if (((missing & DeviceSettingsViewModel.MIC_ALERT) != 0 && !string.IsNullOrEmpty(up.MicrophoneDeviceName))
                    || ((missing & DeviceSettingsViewModel.SPEAKER_ALERT) != 0 && !string.IsNullOrEmpty(up.SpeakerDeviceName)))
                {
                    MessageBox.Show("The microphone or speaker chosen in the device settings is no longer available.", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Navigate(DeviceSettingsViewModel.ViewName);
                }
            }

            if (!_polling)
            {
                return;
            }

            // Only events set to record are returned.
            var next = MainVM.DataSource.Src.Calendar.NextOrCurrentEvent();
            if (next != null)
            {
                if (next.IsCurrent(up.RecordingLeadTime))
                {
                    StartRecording(next);
                }
                else if (up.RecordingStartToastEnabled && !next.HasNotifiedToast && next.StartsIn(up.RecordingStartToastSeconds, up.RecordingLeadTime))
                {
                    next.HasNotifiedToast = true;
                    ToastLib.ToastLib.SendMeetingStartToast(Path.Combine(MynaGlobal.InstallDirectory, "appIcon.ico"), next.Title, up.RecordingStartToastSeconds, true);
                }
            }
            RaiseRecordingPropertyChanges();
        }

        /// <summary>
        /// Starts a recording of an event made now, through the same checks as a calendar event.
        /// </summary>
        private void AdHocRecord()
        {
            if (_active == null && !_starting)
            {
                StartRecording(new CalendarEvent(MainVM.DataSource.Src.AccountName(), "Ad-hoc recording", null, MainVM.UserPreferences.DefaultLanguage, true));
            }
        }

        /// <summary>
        /// Refused without a subscription while it is enforced. A start that fails stops the event
        /// so it is not tried again every tick.
        /// </summary>
        private void StartRecording(CalendarEvent evt)
        {
            var up = MainVM.UserPreferences;
            _starting = true;
            try
            {
                if (up.EnforceSubscription && !OAuth2.Instance().IsAuthorised)
                {
                    if (_refused != evt)
                    {
                        _refused = evt;
                        MessageBox.Show("Recording needs a Myna subscription. Sign in to your subscription on the Account page.", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Navigate(AccountViewModel.ViewName);
                    }
                    return;
                }

                MynaGlobal.Log.Info("HomePageViewModel.StartRecording " + evt.LoggingTitle);
                var mic = up.MicrophoneDeviceName;
                RecordingMgr = new RecordingManager(up.UserDataPath, evt.GenerateFilename(), evt,
                    up.MixMicrophoneLeft, up.Downsample8K, up.MixMp3Mono, up.DebugMode,
                    Path.Combine(MynaGlobal.InstallDirectory, up.FFMPEG ?? ""),
                    up.CaptureProcessTemplates, up.BeepDuringRecording, up.GeneratedExtension,
                    evt.Lang, up.DefaultTranscriptionModel,
                    // No start time means nothing is transcribed.
                    up.EnableTranscription ? up.DefaultTranscriptionStartTime : null,
                    MainVM.is_downloading_whisper,
                    up.DebugWin32RecRequestPID ? AskWin32RecPID() : null,
                    pp => OnUI(() => CBVM.VideoControlRefreshProps()));
                RecordingMgr.OnFileReady += OnFileReady;
                RecordingMgr.OnStartPostProcess += (s, e) => MainVM.PostProductionVM.SetStatusText("Producing files...");
                RecordingMgr.OnEndPostProcess += (s, e) => MainVM.PostProductionVM.SetStatusText("All files produced");
                evt.Start();
                RecordingMgr.StartAudioRecording(mic, up.GetRecordingThreshold(mic), up.GetVAEnabled(mic), up.SpeakerDeviceName);
                // Raised on the screen recorder's reader thread.
                RecordingMgr.VideoMgr.OnNotifyViewModel += activate => OnUI(() => CBVM.VideoControlRefreshProps(activate));
                _active = evt;
                CBVM.ResetWaitTicks();
                CBVM.ShowControlBar(true);
            }
            catch (Exception ex)
            {
                MynaGlobal.Log.Error("HomePageViewModel.StartRecording - " + ex);
                evt.Stop();
                _active = null;
                RecordingMgr = null;
                MessageBox.Show("The recording could not start: " + ex.Message, "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _starting = false;
            }
            UpdateTimer();
            RaiseRecordingPropertyChanges();
        }

        private static void OnUI(Action action)
        {
            Application.Current?.Dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Debug only: asks for the PID of a screen recorder already running, to attach to it.
        /// Null (cancel or not a number) starts a new one.
        /// </summary>
        private static int? AskWin32RecPID()
        {
            var box = new TextBox { Margin = new Thickness(8), MinWidth = 160 };
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(8) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Win32Rec PID", Margin = new Thickness(8, 8, 8, 0) });
            panel.Children.Add(box);
            panel.Children.Add(ok);
            var dlg = new Window { Title = "MynaRecorder", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            ok.Click += (s, e) => dlg.DialogResult = true;
            int pid;
            return dlg.ShowDialog() == true && int.TryParse(box.Text, out pid) ? pid : (int?)null;
        }

        /// <summary>
        /// Ends the active recording. navigate: show the PostProduction page for a kept recording
        /// (true from the bar and at the scheduled end, false on shutdown). trash: discard it,
        /// writing nothing, not flagging the event recorded and setting it not to record.
        /// </summary>
        public void StopRecording(bool navigate, bool trash)
        {
            var active = _active;
            var rm = RecordingMgr;
            if (active == null || rm == null)
            {
                return;
            }

            MynaGlobal.Log.Info($"HomePageViewModel.StopRecording {active.LoggingTitle} trash={trash}");
            // Closes the bar's popups in the order ControlBarViewModel needs (they read the active
            // meeting), then hides the bar.
            CBVM.CmdCtrlBarHide();
            active.Stop();
            if (!trash)
            {
                MainVM.DataSource.Src.Calendar.FlagAsRecorded(active);
                active.HasRecorded = true;
                bool hassrt = rm.DefaultTranscriptionStartTime == "after-recording" && MainVM.whisper_is_installed && !MainVM.is_downloading_whisper;
                // Before EndRecording, whose background post-processing posts files to these rows.
                MainVM.PostProductionVM.Reset(active, rm.VideoMgr.NumClips > 0, hassrt);
            }
            else
            {
                // The calendar keeps its override through the next fetch, whose new event objects
                // are neither stopped nor trashed, so the meeting is not recorded again.
                MainVM.DataSource.Src.Calendar.SetMeetingOverride(active, false);
            }
            active.Trashed(trash);
            _active = null;
            rm.EndRecording(trash);
            RecordingMgr = null;

            if (navigate && !trash)
            {
                Navigate(PostProductionViewModel.ViewName);
            }
            // Refreshes the view only: UpdateRecordingStatus would reset the user's overrides.
            MainVM.CalendarVM.CVSCalendarEvents.View?.Refresh();
            UpdateTimer();
            RaiseRecordingPropertyChanges();
        }

        /// <summary>
        /// Runs on the post-processing thread. The .json is written here from the shipped
        /// template; every file is then posted to the PostProduction page.
        /// </summary>
        private void OnFileReady(RecordingManager sender, ProductionItem.Type itemtype, object calevent, string filename, JsonTemplateData jtd)
        {
            try
            {
                if (itemtype == ProductionItem.Type.Json && jtd != null)
                {
                    jtd.PopulateFromEvent((CalendarEvent)calevent);
                    jtd.Write(File.ReadAllText(Path.Combine(MynaGlobal.InstallDirectory, "recording-template.json")), sender.MixMp3Mono);
                }
                MainVM.PostProductionVM.PostFile(itemtype, filename);
            }
            catch (Exception ex)
            {
                MynaGlobal.Log.Error($"HomePageViewModel.OnFileReady {itemtype} - {ex}");
            }
        }

        private void ShuttingDown()
        {
            stopAutoRecordingProcess();
            StopRecording(false, false);
            CBVM.Shutdown();
        }

        /*********************************************************
         * BINDING: HOME PAGE
         */
        private CalendarEvent ShownEvent => _active ?? MainVM.DataSource.Src.Calendar.NextOrCurrentEvent();

        public string NextMeetingTitle => ShownEvent?.Title ?? "No meeting to record";

        public string NextMeetingTime => ShownEvent == null || ShownEvent.AdHocRecording ? "" : ShownEvent.DisplayTime;

        public string RecordingStateText =>
            _active != null ? "Recording " + CtrlBarElapsedTime
            : _polling ? "Meetings are recorded automatically" : "Automatic recording is off";

        public Visibility RecordingVisibility => _active != null ? Visibility.Visible : Visibility.Collapsed;

        public Visibility IdleVisibility => _active == null ? Visibility.Visible : Visibility.Collapsed;

        /*********************************************************
         * BINDING: CONTROL BAR AND SCREEN-RECORDING POPUP (forwards of ControlBarViewModel)
         */
        public string CtrlBarElapsedTime => RecordingMgr != null ? RecordingMgr.Timer.TimeElapsedFormatted() : "";

        /// <summary>
        /// Empty for ad-hoc recordings, which have no end.
        /// </summary>
        public string CtrlBarTimeLeft => _active != null ? _active.EndTimeInformation() : "";

        /// <summary>
        /// Flips every second while the recording timer runs.
        /// </summary>
        public bool TicksOdd => RecordingMgr != null && RecordingMgr.TicksOdd;

        public string CtrlBarActiveMeetingTitle => CBVM.CtrlBarActiveMeetingTitle;
        public BitmapImage CtrlBarMicImage => CBVM.CtrlBarMicImage;
        public BitmapImage CtrlBarSpeakerImage => CBVM.CtrlBarSpeakerImage;
        public BitmapImage CtrlBarPauseImage => CBVM.CtrlBarPauseImage;
        public BitmapImage CtrlBarSettingsImage => CBVM.CtrlBarSettingsImage;
        public BitmapImage CtrlBarTrashImage => CBVM.CtrlBarTrashImage;
        public BitmapImage CtrlBarMonitorImage => CBVM.CtrlBarMonitorImage;
        public Visibility ExtendButtonVisible => CBVM.ExtendButtonVisible;
        public Visibility ExtendButtonBorderVisibility => CBVM.ExtendButtonBorderVisibility;

        /// <summary>
        /// Screen recording is not offered while the Settings page sets recordings audio only.
        /// </summary>
        public Visibility MonitorButtonVisible => MainVM.UserPreferences.AudioOnly ? Visibility.Collapsed : Visibility.Visible;

        public BitmapImage VideoChooserImage => CBVM.VideoChooserImage;
        public BitmapImage VideoStartImage => CBVM.VideoStartImage;
        public BitmapImage VideoPauseImage => CBVM.VideoPauseImage;
        public BitmapImage VideoStopImage => CBVM.VideoStopImage;
        public bool VideoStartEnabled => CBVM.VideoStartEnabled;
        public bool VideoStopEnabled => CBVM.VideoStopEnabled;
        public bool VideoChooserEnabled => CBVM.VideoChooserEnabled;
    }
}
