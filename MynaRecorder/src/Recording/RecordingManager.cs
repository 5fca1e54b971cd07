/*
 * Runs one recording session from start to finished files. The constructor stores the paths and
 * options, creates a private temp working folder and builds the audio and video managers, which
 * get this manager as their owner. Start, pause, mute and bookmark calls drive the managers and
 * append events to an in-memory list. EndRecording stops both managers and hands off to a
 * background thread. That thread waits for the audio to finish, then announces the JSON metadata
 * through OnFileReady, runs audio and video post-processing and optional transcription, and
 * deletes the working folder unless DebugMode is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
//
using log4net;
using MynaRecorder.Core;
using MynaRecorder.ScreenRecorder;
using System.Threading;
using System.Windows.Forms;
using MynaRecorder.Properties;
using MynaDataCommon;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using static MynaRecorder.ScreenRecorder.Win32RecIPC;

namespace MynaRecorder.Recording
{
    class RecordingManager : IRecordingController
    {
        /// <summary>
        /// Receivers get the product type, the calendar data, the file path and, only for Json, the
        /// template data to write.
        /// </summary>
        public delegate void FileReadyEvent(RecordingManager sender, ProductionItem.Type itemtype, object calevent, string filename, JsonTemplateData jtd=null);
        public event EventHandler OnStartPostProcess;
        public event EventHandler OnEndPostProcess;
        public event FileReadyEvent OnFileReady;
        private System.Timers.Timer beepTimer;
        public AudioManager AudioMgr { get; private set; }
        public VideoManager VideoMgr { get; private set; }
        /// <summary>
        /// Yields null while AudioMgr is null.
        /// </summary>
        public Microphone Mic { get { return AudioMgr?.Mic; } }

        public bool DebugMode { get; set; }

        private List<RecordingEvent> _events;

        public object Userdata { get; private set; }  // Calendar event, but fields stripped back to remove awkward Outlook references
        public string UserDataPath { get; private set; } // Path where transcription is to placed
        public string BaseFilename { get; private set; } // Input to AudioManager.WriteTranscript

        public string GeneratedExtension { get; private set; } // If wav, typically transcript filename will be BaseFilename + GeneratedExtension
        private string DefaultLanguage { get; set; }
        private string DefaultTranscriptionModel { get; set; }
        public string DefaultTranscriptionStartTime { get; private set; }
        private bool IsDownloadingWhisper { get; set; } // Allowed to grab whisper
        private bool BeepDuringRecording;

        public bool Downsample8K { get; private set; }
        public bool MixMp3Mono { get; private set; }

        /// <summary>
        /// Both start true. ToggleMic and ToggleSpeaker flip them through the mute and unmute
        /// methods, which also log an event.
        /// </summary>
        public bool MicrophoneOn { get; private set; } = true;
        public bool SpeakerOn { get; private set; } = true;
        public string FFMPEG { get; set; }

        public bool IsAudioRecording { get { return AudioMgr.Recording; } }
        public bool IsVideoRecording { get { return VideoMgr.Recording; } }

        public bool IsPaused { get; private set; }
        /// <summary>
        /// Created when the manager is constructed. MediaPlayer is a WPF dispatcher object, which
        /// is why OnTimedEvent plays it through the application dispatcher.
        /// </summary>
        System.Windows.Media.MediaPlayer mediaPlayer = new System.Windows.Media.MediaPlayer();

        /// <summary>
        /// Forwards byte counts to AudioMgr and does nothing when AudioMgr is absent.
        /// </summary>
        public void AddBytesRecorded(int numBytes) { AudioMgr?.OnMicDataRecorded(numBytes); }

        public bool SampleAggregate { get; private set; } = false; // Temporary for diagnostics display

        public bool Aborted { get; private set; } = false; // Set true if abort called, so we bail out sharpish

        public void UpdateBasefileName(string basefn) { BaseFilename = basefn; }

        public string WorkingPath { get; private set; }

        /// <summary>
        /// Holds Timer.Elapsed values from each AddBookmark call, in call order, and stays null
        /// until the first bookmark.
        /// </summary>
        private List<TimeSpan> Bookmarks { get; set; } = null;

        // Logger
        public ILog log { get; private set; }

        // Lets us know if the mynarecorderglue is responsive
        public MynaRecorder.Core.Stopwatch Timer = new Core.Stopwatch(false);

        // For chasing up the recorder console window later
        public int? Win32RecPID { get; private set; }

        // Process processing for screen recorder
        public ProcessList TargetProcessList { get; private set; }

        /// <summary>
        /// Returns the literal text null when there is no user data, so log lines always have a
        /// title value.
        /// </summary>
        public string Title { get {  return (Userdata != null) ? (Userdata as CalendarEvent).LoggingTitle : "null"; } }

        /// <summary>
        /// The working folder is created and the options are stored before the audio and video
        /// managers are constructed with a reference to this manager, so those settings are already
        /// in place if the managers read them. The logger is assigned last.
        /// </summary>
        public RecordingManager(string userDataPath, string basefilename, object userdata, 
            bool mixMicrophoneLeft, bool downsample8k, bool mp3mono, bool debg, string ffmpegpath, 
            string target_process_templ, bool beep, string generated_extension, 
            string default_language, string default_transcription_model, string default_transcription_start_time,
            bool is_downloading_whisper,
            int? win32recPID,
            Callback fn = null )
        {
            DebugMode = debg;
            Userdata = userdata;
            UserDataPath = userDataPath;
            BaseFilename = basefilename;
            GeneratedExtension = generated_extension;
            DefaultLanguage = default_language;
            DefaultTranscriptionModel = default_transcription_model;
            DefaultTranscriptionStartTime = default_transcription_start_time;
            IsDownloadingWhisper = is_downloading_whisper;

            CreateWorkingFolder(); // Used for captured mic and speaker files prior to mixdown
            FFMPEG = ffmpegpath;
            Downsample8K = downsample8k;
            MixMp3Mono = mp3mono;
            Win32RecPID = win32recPID;
            BeepDuringRecording = beep;
            // List of processes to spy on during recording
            TargetProcessList = ProcessList.Build(target_process_templ, Screen.AllScreens, ProcessInfo.MANUAL_SELECT_PID);

            AudioMgr = new AudioManager(this, mixMicrophoneLeft, generated_extension);
            VideoMgr = new VideoManager(this, generated_extension, fn);

            _events = new List<RecordingEvent>();

            log = LogManager.GetLogger("FileAppender");
        }

        /// <summary>
        /// Audio events ignore clipNum, while video events keep it, with -1 when none is given.
        /// Every event is appended to _events in call order, and GetEvent, GetEvents and
        /// GenerateEventLog all read that order.
        /// </summary>
        internal RecordingEvent LogEvent(RecordingEvent.MediaSource ms, RecordingEvent.EventType et, DateTime? dt = null, int clipNum = -1, string auxfile = null)
        {
            RecordingEvent ev;
            if (ms == RecordingEvent.MediaSource.Audio)
                ev = new AudioRecordingEvent(et, dt, auxfile);
            else
                ev = new VideoRecordingEvent(clipNum, et, dt, auxfile);
            _events.Add(ev);
            log.Debug(string.Format("RecordingManager.LogEvent {0}", ev));
            return ev;
        }

        public string JsonFilename { get { return Path.Combine(UserDataPath, BaseFilename + ".json"); } }
        /// <summary>
        /// Example: BaseFilename "mtg" with GeneratedExtension "wav" gives
        /// UserDataPath\mtg.wav.srt, beside UserDataPath\mtg.json from JsonFilename.
        /// </summary>
        public string TranscriptionFilename { get { return Path.Combine(UserDataPath, BaseFilename+"."+GeneratedExtension + ".srt"); } }

        public bool VideoProxyInitialised { get { return VideoMgr.ProxyLive; } }

        private void CreateWorkingFolder()
        {
            // Use a temp folder to store work product for recording
            WorkingPath = Path.GetTempPath() + "IVC-" + Guid.NewGuid().ToString();
            // GetTempPath ends with a directory separator, so the concatenation above yields
            // <temp>\IVC-<guid>. The guid gives each manager its own folder.
            System.IO.Directory.CreateDirectory(WorkingPath);
        }

        public void StartAudioRecording(string micDeviceName, double recThreshold, bool vaEnabled, string spkrDeviceName)
        {
            log.Info($"RecordingManager.StartAudioRecording Title={Title}");
            AudioMgr.StartRecording(micDeviceName, recThreshold, vaEnabled, spkrDeviceName);
            // Timer starts once audio capture has begun. It is the clock for bookmarks and for the
            // duration written to the .json.
            Timer.Start();
            if (BeepDuringRecording)
            {
                beepTimer = new System.Timers.Timer();
                beepTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                // Fires every 12 seconds (12000 ms) on a thread-pool thread until EndRecording
                // stops it.
                beepTimer.Interval = 12000;
                beepTimer.Enabled = true;
            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Invoke runs the playback on the WPF application's dispatcher thread and blocks the
            // timer thread until it has run, so a WPF Application must be running. The beep file
            // is expected beside the entry assembly, and a volume of 0.1 is a tenth of the 0 to 1
            // range.
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                var fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "beep1.wav");
                mediaPlayer.Volume = 0.1;
                mediaPlayer.Open(new Uri(fileName));
                mediaPlayer.Play();
            }));
        }

        public void StartVideoRecording()
        {
            log.Info($"RecordingManager.StartVideoRecording Title={Title}");
            VideoMgr.StartRecording();
        }

        // This must be called *once* by exactly one of Cancel button or Submit
        public void EndRecording(bool abort)
        {
            // beepTimer exists only when beeping was enabled when audio recording started.
            if (beepTimer != null)
            {
                beepTimer.Stop();
                beepTimer.Close();
            }
            Timer.Stop();
            // Audio is ended before video. Both receive the abort flag, which PostProcess also
            // uses to decide whether any output is produced.
            AudioMgr.EndRecording(abort);
            VideoMgr.EndRecording(abort);
            IsPaused = false;
            // Post-processing runs on its own thread so the UI thread is not blocked by the
            // mixdown and encoding. It is a foreground thread, so a program closed meanwhile
            // exits only once the files are made. A failure is logged and does not end the
            // program.
            Thread t = new Thread(() =>
            {
                try
                {
                    PostProcess(abort);
                }
                catch (Exception ex)
                {
                    log.Error("RecordingManager.PostProcess - " + ex);
                }
            }); // On a separate, foreground thread
            t.Start(); // let it run async, so that we don't freeze on submit button
        }

        // Delete temp paths, if they exist
        private void CleanUp()
        {
            // Deletes the files at the top level of the working folder and then the folder itself.
            // If that fails, for example because a subfolder or a locked file remains, the error
            // is logged and whatever is left stays on disk.
            log.Debug("RecordingManager.Cleanup");
            try
            {
                foreach (string file in Directory.GetFiles(WorkingPath))
                {
                    File.Delete(file);
                }
                System.IO.Directory.Delete(WorkingPath);
            }
            catch (Exception ex)
            {
                string s = "Exception deleting working folder and contents: " + ex.Message;
                log.Error(s);
            }
        }

        internal void ToggleMic()
        {
            if (MicrophoneOn)
                MicMute();
            else
                MicUnmute();
        }

        internal void ToggleSpeaker()
        {
            if (SpeakerOn)
                SpeakerMute();
            else
                SpeakerUnmute();
        }

        /// <summary>
        /// Video is told to pause and Timer is stopped until UnPause starts it again. The PauseOn
        /// event is logged under the audio source even though video pauses too, so queries for it
        /// must use MediaSource.Audio.
        /// </summary>
        public void Pause()
        {
            log.Debug("RecordingManager.Pause");
            IsPaused = true;
            VideoMgr.PauseRecording(IsPaused);
            Timer.Stop();
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.PauseOn, null);
        }

        /// <summary>
        /// Reverses Pause in the same order and logs PauseOff under the audio source.
        /// </summary>
        public void UnPause()
        {
            log.Debug("RecordingManager.UnPause");
            IsPaused = false;
            VideoMgr.PauseRecording(IsPaused);
            Timer.Start();
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.PauseOff);

        }
        public void MicMute()
        {
            log.Debug("RecordingManager.MicMute");
            MicrophoneOn = false;
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.MicMute);
        }

        public void MicUnmute()
        {
            MicrophoneOn = true;
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.MicUnmute);
        }

        public void SpeakerMute()
        {
            log.Debug("RecordingManager.SpeakerMute");
            SpeakerOn = false;
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.SpeakerMute);
        }

        public void SpeakerUnmute()
        {
            log.Debug("RecordingManager.SpeakerUnmute");
            SpeakerOn = true;
            LogEvent(RecordingEvent.MediaSource.Audio, RecordingEvent.EventType.SpeakerUnmute);
        }

        public void SetSampleAggregate(bool state) { SampleAggregate = state; }

        /// <summary>
        /// Writes one line per event, in logging order, using RecordingEvent.ToString.
        /// </summary>
        private string GenerateEventLog()
        {
            var strBuilder = new StringBuilder();
            foreach (var ev in _events)
                strBuilder.AppendLine(ev.ToString());
            return strBuilder.ToString();
        }

        private JsonTemplateData CreateTemplate()
        {
            // The video file and app name stay empty when no clip was recorded. Duration is
            // Timer's elapsed seconds rounded to one decimal, e.g. 83.47 becomes 83.5. The sample
            // rate follows Downsample8K.
            var td = new JsonTemplateData(JsonFilename)
            {
                Workingpath = WorkingPath,
                Mp3filename = AudioMgr.MixOutputFileMp3,
                Wavfilename = AudioMgr.MixOutputFileWav,
                MicChannel = AudioMgr.MicChannel,                      
                Mp4filename = VideoMgr.NumClips > 0 ? VideoMgr.OutputFileMp4 : "",
                VideoAppName = VideoMgr.NumClips > 0 ? VideoMgr.AppSelected : "",
                Bookmarks = BookmarksStr(),
                AudioDuration = Math.Round(Timer.Elapsed.TotalSeconds, 1),
                UTCTimeZone = StringHelper.UTCTimeZone(),
                RecordingDevice = AudioMgr.MicProps.DeviceName,
                VAThreshold = AudioMgr.MicProps.RecordingThreshold,
                SampleRate = Downsample8K ? AudioConstants.SAMPLE_RATE_8KHZ : AudioConstants.SAMPLE_RATE_16KHZ
            };
            return td;
        }

        private void PostProcess(bool abort)
        {
            log.Debug($"RecordingManager.PostProcess Abort={abort}");

            log.Debug("--COMPLETE EVENT LOG--");
            log.Debug("PosrtProcess: Waiting on AudioMgr.WaitComplete()");

            // Ensure fully kaput by this point
            AudioMgr.WaitComplete();
            // From here on the audio manager has finished, so its captured files are complete
            // before any product is announced.
            log.Debug("PosrtProcess: AudioMgr has completed");

            // On abort nothing is produced and neither event is raised; only the cleanup below
            // runs.
            if (!abort)
            {
                // Raise events early to update tray icon menu
                OnStartPostProcess?.Invoke(this, null);

                log.Debug(GenerateEventLog());

                // The Json notice goes out first, before audio and video post-processing. Its
                // template is built from the mix file names the audio manager reports and from
                // Timer's elapsed time.
                FileReady(ProductionItem.Type.Json);

                var postProcessor = new AudioPostProcessor(this);
                postProcessor.PostProcess();

                var vidProc = new VideoPostProcessor(this);
                vidProc.AssembleMP4();

                // Transcription runs here only when the start-time setting is exactly
                // "after-recording"; any other value skips it.
                if (DefaultTranscriptionStartTime == "after-recording")
                {
                    var transcriptionPostProcessor = new TranscriptionPostProcessor(this, DefaultLanguage, DefaultTranscriptionModel, IsDownloadingWhisper);
                    transcriptionPostProcessor.PostProcess();
                }

                // We're done!
                OnEndPostProcess?.Invoke(this, null);
            }

            // In debug mode the working folder and its captured files are kept on disk.
            if (!DebugMode)
                CleanUp();
        }

        /// <summary>
        /// Maps a product type to its output path and raises OnFileReady. Only Json also builds
        /// template data, and a type not listed in the switch is raised with a null path.
        /// </summary>
        public void FileReady(ProductionItem.Type filetype)
        {
            string fn = null; JsonTemplateData jtd = null;

            switch (filetype)
            {
                case ProductionItem.Type.WavFile:
                    fn = AudioMgr.MixOutputFileWav; break;
                case ProductionItem.Type.Mp3File:
                    fn = AudioMgr.MixOutputFileMp3; break;
                case ProductionItem.Type.Mp4File:
                    fn = VideoMgr.OutputFileMp4; break;
                case ProductionItem.Type.Json:
                    fn = JsonFilename;
                    jtd = CreateTemplate();
                    break;
                case ProductionItem.Type.Transcription:
                    fn = TranscriptionFilename; break;
            }
            OnFileReady?.Invoke(this, filetype, Userdata, fn, jtd);
        }

        public RecordingEvent GetEvent(RecordingEvent.EventType typ, RecordingEvent.MediaSource ms)
        {
            // Returns the earliest matching event in logging order, or null when none matches.
            return _events.Where(x => x.Media == ms && x.Type == typ).FirstOrDefault();
        }

        public List<RecordingEvent> GetEvents(RecordingEvent.EventType typ, RecordingEvent.MediaSource ms)
        {
            // Returns every matching event in logging order, or an empty list when none matches.
            return _events.Where(x => x.Media == ms && x.Type == typ).ToList();
        }

        // If it never toggles, then recording engine may have stalled
        public bool TicksOdd { get { return Timer.TotalSeconds % 2 == 1; } }

        /// <summary>
        /// Creates the list on first use. It stores the current Timer reading and returns it
        /// formatted for display.
        /// </summary>
        public string AddBookmark()
        {
            if (Bookmarks == null)
                Bookmarks = new List<TimeSpan>();
            var t = Timer.Elapsed;
            Bookmarks.Add(t);
            return StringHelper.SpanToString(t, false, true);
        }

        /// <summary>
        /// Builds comma-joined index:time pairs whose keys count up from 0, with each part passed
        /// through StringHelper.QuoteStr. For example, two bookmarks give
        /// QuoteStr("0"):QuoteStr(t0),QuoteStr("1"):QuoteStr(t1). With no bookmarks the result is
        /// "".
        /// </summary>
        public string BookmarksStr()
        {
            if ((Bookmarks == null) || (Bookmarks.Count == 0))
                return "";
            var csv = "";
            var index = 0;
            foreach (var t in Bookmarks)
            {
                // The comma goes before every entry except the first.
                if (!String.IsNullOrEmpty(csv))
                    csv += ",";
                csv += StringHelper.QuoteStr(string.Format("{0}", index)) + ":" + StringHelper.QuoteStr(StringHelper.SpanToString(t, true, false));
                index++;
            }
            return csv;
        }
    }
}
