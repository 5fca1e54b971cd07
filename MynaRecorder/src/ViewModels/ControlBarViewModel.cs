/*
 * View model behind the floating meeting control bar window. Its constructor registers every icon
 * bitmap in the home page view model's ImageBin under the integer ids below, then points the home
 * page's relay commands at the Cmd methods here. Image, visibility and enabled properties read
 * live recording state through DC and return the matching bitmap or flag; commands change that
 * state and then call DC.RPP with a property name so the binding rereads it. The bar window is
 * created lazily and dropped on close or shutdown. ExtendWait and HandleExtension together time
 * the offers to extend the active meeting.
 */
using System;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace MynaRecorder.ViewModels
{
    internal class ControlBarViewModel
    {
        #region Constants
        /// <summary>
        /// Keys into DC.ImageBin, used both when the constructor registers the bitmaps and when BI
        /// looks them up. Audio and window buttons use 0–14 and video buttons use 20–27, so each id
        /// must stay distinct from every other.
        /// </summary>
        private const int CTRL_BAR_MIC_ON = 0;
        private const int CTRL_BAR_MIC_OFF = 1;
        private const int CTRL_BAR_PAUSE_ON = 2;
        private const int CTRL_BAR_PAUSE_OFF = 3;
        private const int CTRL_BAR_SETTINGS_ON = 4;
        private const int CTRL_BAR_SETTINGS_OFF = 5;
        private const int CTRL_BAR_MONITOR_ON = 6;
        private const int CTRL_BAR_MONITOR_ON_RECORDING = 7;
        private const int CTRL_BAR_MONITOR_OFF = 8;
        private const int CTRL_BAR_MONITOR_OFF_RECORDING = 9;
        private const int CTRL_BAR_SPEAKER_ON = 10;
        private const int CTRL_BAR_SPEAKER_OFF = 11;
        private const int CTRL_BAR_TRASH = 12;
        private const int CTRL_BAR_MIC_ON_VA = 13;
        private const int CTRL_BAR_MIC_OFF_VA = 14;

        /// <summary>
        /// Video buttons come in pairs: the grey image is shown when the action is unavailable and
        /// the orange one when it is available.
        /// </summary>
        private const int CTRL_BAR_VIDEO_CHOOSER_GREY = 20;
        private const int CTRL_BAR_VIDEO_CHOOSER_ORANGE = 21;
        private const int CTRL_BAR_VIDEO_START_GREY = 22;
        private const int CTRL_BAR_VIDEO_START_ORANGE = 23;
        private const int CTRL_BAR_VIDEO_PAUSE_GREY = 24;
        private const int CTRL_BAR_VIDEO_PAUSE_ORANGE = 25;
        private const int CTRL_BAR_VIDEO_STOP_GREY = 26;
        private const int CTRL_BAR_VIDEO_STOP_ORANGE = 27;

        /// <summary>
        /// Number of ExtendWait calls between extension offers. With 20, the twentieth call after a
        /// reset sets ExtendOffer and brings the counter back to 0.
        /// </summary>
        private const int EXTEND_REMINDER_INTERVAL = 20;
        /// <summary>
        /// Advanced by ExtendWait and set back to 0 by ResetWaitTicks, HandleExtension and
        /// CmdCtrlBarHide, so hiding the bar or showing an offer restarts the 20-tick wait.
        /// </summary>
        private int extend_wait_ticks;
        #endregion

        /// <summary>
        /// Passed to CalendarEvent.InExtendWindow to decide whether the extend offer and the extend
        /// button border apply; its units are whatever that method expects.
        /// </summary>
        internal int ExtendLeadTime { get; set; }

        /// <summary>
        /// Null until CreateControlBar runs, and set back to null by Shutdown and ControlBarClosed.
        /// Every use therefore null-checks it or calls CreateControlBar first.
        /// </summary>
        internal MeetingControlBar ControlBar { get; set; }
        /// <summary>
        /// Home page view model that owns the image cache, the command properties, the recording
        /// manager and the active meeting lookup that this class relies on.
        /// </summary>
        private HomePageViewModel DC { get; set; }

        /// <summary>
        /// The lambdas capture this instance, so each command on DC runs the matching Cmd method of
        /// this view model.
        /// </summary>
        void CreateRelayCommands()
        {
            DC.ToggleControlBarCommand = new RelayCommand(() => { CmdToggleCtrlBar(); });
            DC.CtrlBarToggleMicCommand = new RelayCommand(()=> { CmdCtrlBarToggleMic();  });
            DC.CtrlBarToggleSpeakerCommand = new RelayCommand(()=> { CmdCtrlBarToggleSpeaker(); });
            DC.CtrlBarExtendCommand = new RelayCommand(()=>{CmdCtrlBarExtend();});
            DC.CtrlBarBookmarkCommand = new RelayCommand(() => { CmdCtrlBarBookmark(); });
            DC.CtrlBarMonitorCommand = new RelayCommand(() => { CmdCtrlBarMonitor(); });
            DC.CtrlBarPauseCommand = new RelayCommand(() => { CmdCtrlBarPause(); });
            DC.CtrlBarStopCommand = new RelayCommand(() => { CmdCtrlBarStop(); });
            DC.CtrlBarSettingsCommand = new RelayCommand(() => { CmdCtrlBarSettings(); });
            DC.CtrlBarHideCommand = new RelayCommand(() => { CmdCtrlBarHide(); });
            DC.CtrlBarTrashCommand = new RelayCommand(()=>{CmdCtrlBarTrash(); });
        }

        /// <summary>
        /// Bitmaps are registered before the commands are created, so any binding that fires once a
        /// command exists can already resolve its images. The relative URIs resolve against the
        /// application's resources.
        /// </summary>
        internal ControlBarViewModel(HomePageViewModel dc)
        {
            this.DC = dc;

            DC.ImageBin.Add(CTRL_BAR_MIC_ON, new BitmapImage(new Uri(@"/resource/ctrl_bar_mic_on_48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MIC_OFF, new BitmapImage(new Uri(@"/resource/ctrl_bar_mic_off_48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MIC_ON_VA, new BitmapImage(new Uri(@"/resource/ctrl_bar_mic_on_va_48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MIC_OFF_VA, new BitmapImage(new Uri(@"/resource/ctrl_bar_mic_off_48_va.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_SPEAKER_ON, new BitmapImage(new Uri(@"/resource/ctrl_bar_speaker_on48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_SPEAKER_OFF, new BitmapImage(new Uri(@"/resource/ctrl_bar_speaker_off48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_PAUSE_ON, new BitmapImage(new Uri(@"/resource/ctrl_bar_pause48_blue_on.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_PAUSE_OFF, new BitmapImage(new Uri(@"/resource/ctrl_bar_pause48.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_SETTINGS_ON, new BitmapImage(new Uri(@"/resource/settings_white_blue_on.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_SETTINGS_OFF, new BitmapImage(new Uri(@"/resource/settings_white.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MONITOR_ON, new BitmapImage(new Uri(@"/resource/monitor_white_blue_on.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MONITOR_OFF, new BitmapImage(new Uri(@"/resource/monitor_white.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MONITOR_ON_RECORDING, new BitmapImage(new Uri(@"/resource/monitor_white_blue_on_dot.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_MONITOR_OFF_RECORDING, new BitmapImage(new Uri(@"/resource/monitor_white_dot.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_TRASH, new BitmapImage(new Uri(@"/resource/ctrl_bar_trash_white_48.png", UriKind.Relative)));

            DC.ImageBin.Add(CTRL_BAR_VIDEO_CHOOSER_GREY, new BitmapImage(new Uri(@"/resource/video_choose_grey.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_CHOOSER_ORANGE, new BitmapImage(new Uri(@"/resource/video_choose_orange.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_START_GREY, new BitmapImage(new Uri(@"/resource/video_start_grey.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_START_ORANGE, new BitmapImage(new Uri(@"/resource/video_start_orange.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_PAUSE_GREY, new BitmapImage(new Uri(@"/resource/video_pause_grey.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_PAUSE_ORANGE, new BitmapImage(new Uri(@"/resource/video_pause_orange.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_STOP_GREY, new BitmapImage(new Uri(@"/resource/video_stop_grey.png", UriKind.Relative)));
            DC.ImageBin.Add(CTRL_BAR_VIDEO_STOP_ORANGE, new BitmapImage(new Uri(@"/resource/video_stop_orange.png", UriKind.Relative)));

            
            
            CreateRelayCommands();
        }

        /// <summary>
        /// Hides the window before closing it, then drops the reference so a later CreateControlBar
        /// builds a fresh window.
        /// </summary>
        internal void Shutdown()
        {
            if (ControlBar != null)
            {
                ControlBar.Hide();
                ControlBar.ExClose();
                ControlBar = null;
            }
        }

        /// <summary>
        /// Looks up an id registered by the constructor; an id that was never added is not found
        /// here.
        /// </summary>
        private BitmapImage BI(int id){
            return DC.ImageBin[id];
        }

        /// <summary>
        /// Creates the window on first use, so the first toggle both builds and toggles it.
        /// </summary>
        internal void CmdToggleCtrlBar()
        {
            CreateControlBar();
            ControlBar.Toggle();
        }

        /// <summary>
        /// Clearing the reference when the window reports it has closed makes the next show or
        /// toggle create a new window rather than reuse the closed one.
        /// </summary>
        internal void ControlBarClosed()
        {
            ControlBar = null;
        }

        /// <summary>
        /// Saves the window's position into the user preferences held by the main view model.
        /// </summary>
        internal void ControlBarMoved(double left, double top)
        {
            DC.MainVM.UserPreferences.ControlBarPosition = new System.Windows.Point(left, top);
        }

        /// <summary>
        /// Called repeatedly while a meeting is active. Trace: after a reset the counter is 0; the
        /// twentieth call makes it 20, which equals EXTEND_REMINDER_INTERVAL, so ExtendOffer is set
        /// and the counter returns to 0.
        /// </summary>
        public void ExtendWait(MynaDataCommon.CalendarEvent active)
        {
            extend_wait_ticks++;
            if (extend_wait_ticks == EXTEND_REMINDER_INTERVAL)
            {
                active.ExtendOffer = true;
                ResetWaitTicks();
            }
        }

        internal void ResetWaitTicks()
        {
            extend_wait_ticks = 0;
        }

        /// <summary>
        /// Acts only when the meeting is inside its extend window and an offer is pending. It
        /// consumes the offer so the bar is raised once per offer, shows the bar topmost, and
        /// restarts the 20-tick wait before the next offer.
        /// </summary>
        internal void HandleExtension(MynaDataCommon.CalendarEvent active)
        {
            if (active.InExtendWindow(ExtendLeadTime) && active.ExtendOffer)
            {
                active.ExtendOffer = false;
                ShowControlBar(true, true);
                extend_wait_ticks = 0;
            }
        }

        /// <summary>
        /// Idempotent: it builds the window only when none exists, so callers may call it before
        /// any use of ControlBar.
        /// </summary>
        public void CreateControlBar()
        {
            if (ControlBar == null)
            {
                ControlBar = new MeetingControlBar(DC);
            }
        }

        /// <summary>
        /// The window is created first if needed, so this works even before the bar has been
        /// toggled.
        /// </summary>
        internal void ShowControlBar(bool show, bool topmost = false)
        {
            CreateControlBar();
            ControlBar.ToggleExplicit(show, topmost);
        }

        /// <summary>
        /// Reports false when there is no window. The settings popup and the screen recording popup
        /// are kept mutually exclusive by the Monitor and Settings commands.
        /// </summary>
        private bool SettingsOpen
        {
            get{
                return ControlBar != null && ControlBar.RecordingOptionsPopupOpen;
            }
        }

        private bool ScreenRecordingControlsOpen
        {
            get
            {
                return ControlBar != null && ControlBar.ScreenRecordingsPopupOpen;
            }
        }

        /// <summary>
        /// The mic is toggled only when a meeting is active, but the image refresh is raised either
        /// way so the icon always matches the current state.
        /// </summary>
        internal void CmdCtrlBarToggleMic()
        {
     
            if (DC.GetActiveMeeting() != null)
            {
                DC.RecordingMgr.ToggleMic();
            }

            DC.RPP("CtrlBarMicImage");
        }

        internal void CmdCtrlBarToggleSpeaker()
        {
            if (DC.GetActiveMeeting() != null)
            {
                DC.RecordingMgr.ToggleSpeaker();
            }

            DC.RPP("CtrlBarSpeakerImage");
        }

        /// <summary>
        /// Extends the active meeting by the user's ExtendTime preference and then raises the
        /// recording property changes so dependent displays update.
        /// </summary>
        internal void CmdCtrlBarExtend()
        {
            MynaDataCommon.CalendarEvent active = DC.GetActiveMeeting();
            if (active != null)
            {
                active.Extend(DC.MainVM.UserPreferences.ExtendTime);
                DC.RaiseRecordingPropertyChanges();
            }
        }

        /// <summary>
        /// The number returned by AddBookmark labels the popup; for example, a returned 3 opens a
        /// popup titled "Bookmark 3". The bookmark is still added when no window exists.
        /// </summary>
        internal void CmdCtrlBarBookmark()
        {
            if (DC.GetActiveMeeting() != null)
            {
                var num = DC.RecordingMgr.AddBookmark();
                if (ControlBar != null)
                {
                    ControlBar.OpenBookmarkPopup("Bookmark " + num);
                }
            }
        }

        /// <summary>
        /// After toggling pause, the video controls are refreshed because the video pause image
        /// depends on the recording manager's paused state.
        /// </summary>
        internal void CmdCtrlBarPause()
        {
            DC.PauseToggle();
            VideoControlRefreshProps();
        }

        /// <summary>
        /// Each open popup is closed first by calling its own toggling command, which also
        /// refreshes its icon. This differs from CmdCtrlBarTrash only in the second argument passed
        /// to StopRecording.
        /// </summary>
        internal void CmdCtrlBarStop()
        {
            if (ScreenRecordingControlsOpen)
            {
                CmdCtrlBarMonitor();
            }

            if (SettingsOpen)
            {
                CmdCtrlBarSettings();
            }
            DC.StopRecording(true, false);

        }

        /// <summary>
        /// Follows the same popup-closing order as CmdCtrlBarStop, then calls StopRecording with
        /// true as its second argument.
        /// </summary>
        internal void CmdCtrlBarTrash()
        {
            if (ScreenRecordingControlsOpen)
            {
                CmdCtrlBarMonitor();
            }

            if (SettingsOpen)
            {
                CmdCtrlBarSettings();
            }
            DC.StopRecording(true, true);
        }

        /// <summary>
        /// Toggles the screen recording popup only while the settings popup is closed, which keeps
        /// the two popups mutually exclusive. The icon refresh is raised even if no window exists.
        /// </summary>
        internal void CmdCtrlBarMonitor()
        {
            if (!SettingsOpen)
            {
                if (ControlBar != null)
                {
                    ControlBar.ToggleScreenRecordingPopup();
                }
                DC.RPP("CtrlBarMonitorImage");
            }
        }

        /// <summary>
        /// Acts only while the screen recording popup is closed and a meeting is active. After
        /// toggling, it reads SettingsOpen again; if the popup has just closed, the title is
        /// refreshed because the options popup may have changed it.
        /// </summary>
        internal void CmdCtrlBarSettings()
        {
            if (!ScreenRecordingControlsOpen)
            {
                MynaDataCommon.CalendarEvent active = DC.GetActiveMeeting();

                if (active != null)
                {
                    if (ControlBar != null)
                    {
                        ControlBar.ToggleRecordingOptions(active);
                    }
                    DC.RPP("CtrlBarSettingsImage");

                    if (!SettingsOpen)
                    {
                        DC.RPP("CtrlBarActiveMeetingTitle");
                    }
                }
            }
        }

         /// <summary>
         /// Resets the reminder counter, closes any open popup through its toggling command, and
         /// then hides the window without making it topmost.
         /// </summary>
         internal void CmdCtrlBarHide()
        {
            extend_wait_ticks = 0;
            if (ControlBar != null)
            {
                if (ScreenRecordingControlsOpen)
                {
                    CmdCtrlBarMonitor();
                }

                if (SettingsOpen)
                {
                    CmdCtrlBarSettings();
                }
                ControlBar.ToggleExplicit(false, false);
            }
        }

        /// <summary>
        /// Falls back to "Untitled" when no meeting is active.
        /// </summary>
        internal string CtrlBarActiveMeetingTitle
        {
            get
            {
                if (DC.GetActiveMeeting() != null)
                {
                    return DC.GetActiveMeeting().Title;
                }
                else
                {
                    return "Untitled";
                }
            }
        }

        /// <summary>
        /// With no active meeting, the plain mic-on image is returned without checking the VA
        /// option. With a meeting, VARIsActive swaps in the VA pair, and MicrophoneOn picks on or
        /// off; for example, VA active with the mic off gives CTRL_BAR_MIC_OFF_VA.
        /// </summary>
        internal BitmapImage CtrlBarMicImage
        {
            get
            {
                MynaDataCommon.CalendarEvent active = DC.GetActiveMeeting();
                int imageOn = CTRL_BAR_MIC_ON;
                int imageOff = CTRL_BAR_MIC_OFF;
                if (active != null)
                {
                    // If VA option chosen then set the image alternatives.
                    if (DC.RecordingMgr.AudioMgr.MicProps.VARIsActive)
                    {
                        imageOn = CTRL_BAR_MIC_ON_VA;
                        imageOff = CTRL_BAR_MIC_OFF_VA;
                    }

                    if (!DC.RecordingMgr.MicrophoneOn)
                    {
                        return BI(imageOff);
                    }
                    else
                    {
                        return BI(imageOn);
                    }
                }
                else
                {
                    return BI(imageOn);
                }
            }
        }

        /// <summary>
        /// Shows the on image unless a meeting is active and the recording manager reports the
        /// speaker off.
        /// </summary>
        internal BitmapImage CtrlBarSpeakerImage
        {
            get
            {

                if (DC.GetActiveMeeting() != null)
                {
                    if (!DC.RecordingMgr.SpeakerOn)
                    {
                        return BI(CTRL_BAR_SPEAKER_OFF);
                    }
                    else
                    {
                        return BI(CTRL_BAR_SPEAKER_ON);
                    }
                }
                else
                {
                    return BI(CTRL_BAR_SPEAKER_ON);
                }
            }
        }

        /// <summary>
        /// Blue "on" image while the home page reports paused.
        /// </summary>
        internal BitmapImage CtrlBarPauseImage
        {
            get
            {
                if (!DC.IsPaused)
                {
                    return BI(CTRL_BAR_PAUSE_OFF);
                }
                else
                {
                    return BI(CTRL_BAR_PAUSE_ON);
                }
            }
        }

        /// <summary>
        /// Highlighted image while the settings popup is open; no window counts as closed.
        /// </summary>
        internal BitmapImage CtrlBarSettingsImage
        {
            get
            {
                if (!SettingsOpen)
                {
                    return BI(CTRL_BAR_SETTINGS_OFF);
                }
                else
                {
                    return BI(CTRL_BAR_SETTINGS_ON);
                }

            }
        }

        /// <summary>
        /// Always the same icon; the trash button has no state.
        /// </summary>
        internal BitmapImage CtrlBarTrashImage
        {
            get
            {
                return BI(CTRL_BAR_TRASH);
            }
        }

        /// <summary>
        /// Four cases: whether a screen recording is running (a missing video manager counts as not
        /// recording) times whether the popup is open. For example, recording with the popup closed
        /// gives CTRL_BAR_MONITOR_OFF_RECORDING, the variant with a dot.
        /// </summary>
        internal BitmapImage CtrlBarMonitorImage
        {
            get
            {
                var videoManager = DC.GetVideoManager();
                if (videoManager == null || !videoManager.Recording)
                {
                    if (!ScreenRecordingControlsOpen)
                    {
                        return BI(CTRL_BAR_MONITOR_OFF);
                    }
                    else
                    {
                        return BI(CTRL_BAR_MONITOR_ON);
                    }
                }
                else
                {
                    if (!ScreenRecordingControlsOpen)
                    {
                        return BI(CTRL_BAR_MONITOR_OFF_RECORDING);
                    }
                    else
                    {
                        return BI(CTRL_BAR_MONITOR_ON_RECORDING);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the extend button only for an active meeting that is not an ad hoc recording.
        /// Hidden keeps the button's layout space, unlike Collapsed.
        /// </summary>
        internal System.Windows.Visibility ExtendButtonVisible
        {
            get
            {
                MynaDataCommon.CalendarEvent active = DC.GetActiveMeeting();
                if (active != null)
                {
                    if (!active.AdHocRecording)
                    {
                        return System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        return System.Windows.Visibility.Hidden;
                    }
                }
                else
                {
                    return System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// The border appears only while the active meeting is inside its extend window for
        /// ExtendLeadTime.
        /// </summary>
        internal System.Windows.Visibility ExtendButtonBorderVisibility
        {
            get
            {
                MynaDataCommon.CalendarEvent active = DC.GetActiveMeeting();
                if (active != null)
                {
                    if (!active.InExtendWindow(ExtendLeadTime))
                    {
                        return System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        return System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    return System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Greyed out when there is no video manager, the proxy is not live or a recording is
        /// running.
        /// </summary>
        internal BitmapImage VideoChooserImage
        {
            // A null video manager makes the first test true, so the second GetVideoManager call
            // is reached only once a manager with a live proxy has been returned.
            get
            {
                if (DC.GetVideoManager()?.ProxyLive != true || DC.GetVideoManager().Recording)
                {
                    return BI(CTRL_BAR_VIDEO_CHOOSER_GREY);
                }
                return BI(CTRL_BAR_VIDEO_CHOOSER_ORANGE);
            }
        }

        /// <summary>
        /// Mirrors VideoStartEnabled, so the image and the enabled state cannot disagree.
        /// </summary>
        public BitmapImage VideoStartImage
        {
            get
            {
                if (!VideoStartEnabled)
                {
                    return BI(CTRL_BAR_VIDEO_START_GREY);
                }
                return BI(CTRL_BAR_VIDEO_START_ORANGE);
            }
        }

        /// <summary>
        /// Orange while the recording manager is paused, meaning the pause button then shows as
        /// active.
        /// </summary>
        public BitmapImage VideoPauseImage
        {
            get
            {
                if (!DC.GetRecManager().IsPaused)
                {
                    return BI(CTRL_BAR_VIDEO_PAUSE_GREY);
                }
                return BI(CTRL_BAR_VIDEO_PAUSE_ORANGE);
            }
        }
        /// <summary>
        /// Orange only while a video recording is running, matching VideoStopEnabled.
        /// </summary>
        public BitmapImage VideoStopImage
        {
            get
            {
                if (!DC.GetRecManager().IsVideoRecording)
                {
                    return BI(CTRL_BAR_VIDEO_STOP_GREY);
                }
                return BI(CTRL_BAR_VIDEO_STOP_ORANGE);
            }
        }

        /// <summary>
        /// A missing video manager or no selected app gives false; otherwise start is allowed only
        /// while not already recording.
        /// </summary>
        public bool VideoStartEnabled
        {
            get
            {
                if (DC.GetVideoManager()?.HaveAppSelected != true)
                {
                    return false;
                }
                if (DC.GetVideoManager().Recording)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Stop and chooser are enabled in opposite states: stop only during a video recording, the
        /// chooser only outside one.
        /// </summary>
        public bool VideoStopEnabled
        {
            get
            {
                return DC.GetRecManager().IsVideoRecording;
            }
        }

        public bool VideoChooserEnabled
        {
            get
            {
                return !DC.GetRecManager().IsVideoRecording;
            }
        }

        /// <summary>
        /// After stopping, CmdCtrlBarMonitor toggles the screen recording popup (unless settings is
        /// open) and refreshes the monitor icon, which then loses its recording dot.
        /// </summary>
        internal void StopVideoRecording()
        {
            DC.GetVideoManager()?.StopRecording();
            CmdCtrlBarMonitor();
        }

        /// <summary>
        /// Starts recording and then toggles the popup the same way;
        /// StartVideoRecordingWithoutToggle leaves the popup as it is.
        /// </summary>
        internal void StartVideoRecording()
        {
            DC.GetVideoManager()?.StartRecording();
            CmdCtrlBarMonitor();
        }

        internal void StartVideoRecordingWithoutToggle()
        {
            DC.GetVideoManager()?.StartRecording();
        }

        /// <summary>
        /// Unlike the other video calls, this one calls the video manager directly with no null
        /// check, so a video manager must exist.
        /// </summary>
        internal void OnCaptureProcessSelectionChange(int pid, int monitorIndex)
        {
            DC.GetVideoManager().CaptureProcessSelectionChange(pid, monitorIndex);
        }

        /// <summary>
        /// Restores the process currently selected in the recording manager's target list. Only a
        /// selection not marked manual refreshes the controls and asks the window to activate.
        /// </summary>
        internal void AppChooser_Click()
        {
            var pi = DC.GetRecManager().TargetProcessList.GetSelected;
            DC.GetVideoManager()?.Restore(pi);
            if (!pi.IsManualSelect)
            {
                VideoControlRefreshProps(true);
            }
        }

        /// <summary>
        /// Same as AppChooser_Click, but for a process supplied by the caller.
        /// </summary>
        internal void recordingApp(Recording.ProcessInfo pi)
        {
            DC.GetVideoManager()?.Restore(pi);
            if (!pi.IsManualSelect)
            {
                VideoControlRefreshProps(true);
            }
        }

        /// <summary>
        /// Refreshes the monitor icon and forwards the change to the window, if one exists, passing
        /// through whether it should activate.
        /// </summary>
        internal void VideoControlRefreshProps(bool activateWindow = false)
        {
            DC.RPP("CtrlBarMonitorImage");
            ControlBar?.ScreenRecordingsControlPropChanged(activateWindow);
        }
    }
}
