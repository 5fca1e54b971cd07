/*
 * Drives an external screen-recorder process through the Win32RecIPC proxy and keeps the list of
 * video clips it produces. The constructor starts that process asynchronously, and WinRecStarted
 * subscribes to the proxy's events once it is up. StartRecording creates the next clip and asks
 * the proxy to record into it. The proxy's start and stop events then stamp the clip with official
 * times, append it to Clips and notify the view model. EndRecording stops any running clip, waits
 * for its stop event, detaches the handlers and closes the recorder process.
 */
using log4net;
using MynaRecorder.ffmpeg;
using MynaRecorder.ScreenRecorder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace MynaRecorder.Recording
{
    class VideoManager
    {
        /// <summary>
        /// The flag is true only for a selection change, and false for clip start and stop.
        /// </summary>
        public delegate void Callback(bool activateWindow);
        public event Callback OnNotifyViewModel;

        /// <summary>
        /// How long EndRecording waits for the last clip's stop event, so a helper that never
        /// answers cannot hold the end of the recording.
        /// </summary>
        const int CLIP_STOP_TIMEOUT_MS = 10000;

        RecordingManager _rm;
        VideoClip CurrentClip { get; set; }
        /// <summary>
        /// Reset when a clip starts, set by its stop event.
        /// </summary>
        readonly ManualResetEventSlim _clipStopped = new ManualResetEventSlim();
        /// <summary>
        /// True from the moment StartRecording creates a clip, before the recorder confirms, until
        /// the clip's stop event clears it.
        /// </summary>
        public bool Recording { get { return CurrentClip != null; } }
        public int NumClips { get { return Clips.Count; } }
        public List<VideoClip> Clips { get; private set; } = new List<VideoClip>();
        /// <summary>
        /// Starts at -1, so NewClip numbers the first clip 0.
        /// </summary>
        int ClipSequenceNumber { get; set; } = -1;
        public string AppSelected { get; private set; } = null;
        public long Registration { get; private set; } = 0;

        public string GeneratedExtension = "";
        public string OutputFileMp4 { get
            {
                return Path.Combine(_rm.UserDataPath, _rm.BaseFilename) + "." + GeneratedExtension + ".mp4";
            } }


        Win32RecIPC.Callback _fn = null;
        public VideoManager(RecordingManager rm, string generated_extension, Win32RecIPC.Callback fn = null)
        {
            // The recorder process is started with the manager's Win32RecPID, and WinRecStarted
            // runs once its proxy is available.
            Win32RecIPC.StartRecorderAysnc(null, WinRecStarted, rm.Win32RecPID);

            _rm = rm;
            _fn = fn;
            GeneratedExtension = generated_extension;
        }

        public void CaptureProcessSelectionChange(int pid, int monitorIndex)
        {
            // The name is cleared until the recorder confirms the new target through
            // OnSelectionChange.
            AppSelected = null;
            _rm.TargetProcessList.SetSelected(pid, monitorIndex);
        }

        public bool ProxyLive { get { return Win32RecIPC.GetProxy() != null; } }

        public bool HaveAppSelected { get { return (ProxyLive && (!string.IsNullOrEmpty(AppSelected))); } }

        private void WinRecStarted(ProcessProxy pp)
        {
            // The same handlers are removed in EndRecording, except that OnCaptureClosed there
            // goes through GetProxy.
            pp.OnSelectionChange += VideoManager_OnSelectionChange;
            pp.OnStartRecording += VideoManager_OnStartRecording;
            pp.OnStopRecording += VideoManager_OnStopRecording;
            pp.OnVersionInfo += VideoManager_OnVersionInfo;
            pp.OnCaptureClosed += VideoManager_OnCaptureClosed;
            if (_fn != null) 
                _fn(pp);
        }

        private void VideoManager_OnCaptureClosed(DateTime dt)
        {
            // If the target closes mid-clip, the clip is ended at the recorder's time dt, the same
            // as a normal stop, before the user is warned.
            if(this.CurrentClip != null)
            {
                _rm.log.Error(ProcessProxy.RecorderAppExeName + " reports capture item closed during recording");
                VideoManager_OnStopRecording(dt);
                MessageBox.Show("Screen capture target was closed during recording", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Warning); 
            }
            // The selection is always cleared afterwards, so HaveAppSelected becomes false.
            VideoManager_OnSelectionChange(null);
        }

        private void VideoManager_OnVersionInfo(string product_version)
        {
            _rm.log.Info(ProcessProxy.RecorderAppExeName + " supplied Version Info: " + product_version);
        }

        private void VideoManager_OnStartRecording(DateTime officialStartTime)
        {
            // A start event without a clip from StartRecording is logged and ignored.
            if(!this.Recording)
            {
                _rm.log.Error("VideoManager_OnStartRecording - CurrentClip is null");
                return;
            }

            // Uses the recorder's reported start time, not local time, for both the clip and the
            // log.
            CurrentClip.SetStart(this.ClipSequenceNumber, officialStartTime);
            LogEvent(RecordingEvent.EventType.Start, officialStartTime, ClipSequenceNumber, CurrentClip.RawClipPathMp4);
            if (OnNotifyViewModel != null)
                OnNotifyViewModel(false);
        }
        private void VideoManager_OnStopRecording(DateTime officialStoptime)
        {
            CurrentClip.SetEnd(this.ClipSequenceNumber, officialStoptime);
            LogEvent(RecordingEvent.EventType.Stop, officialStoptime, ClipSequenceNumber, CurrentClip.RawClipPathMp4);
            // The clip is added to Clips only here, so a clip with no stop event never reaches the
            // list.
            Clips.Add(CurrentClip);
            CurrentClip = null;
            // Releases an EndRecording that is waiting on this clip.
            _clipStopped.Set();
            if (OnNotifyViewModel != null)
                OnNotifyViewModel(false);
        }

        private void VideoManager_OnSelectionChange(string appname)
        {
            AppSelected = appname;
            if (OnNotifyViewModel != null)
                OnNotifyViewModel(true);
        }

        public void PauseRecording(bool state)
        {
            if(Win32RecIPC.GetProxy() != null)
                Win32RecIPC.GetProxy().PauseRecording(state);
            else
                _rm.log.Error("VideoManager.PauseRecording - Win32RecIPC.GetProxy() is null");
        }

    internal void Restore(ProcessInfo pi)
    {
        // A manual selection just restores the recorder. A monitor target re-selects that monitor.
        // Otherwise the window is maximised before it is set as the capture item.
        if (pi.IsManualSelect)
            Win32RecIPC.GetProxy()?.Restore(); 

        else if (pi.IsCaptureFromMonitor) 
            Win32RecIPC.GetProxy()?.SetCaptureItemFromMonitor(pi.MonitorIndex); 
        else
        {
            User32Helper.Maximise(pi.HWND); 
            Win32RecIPC.GetProxy()?.SetCaptureItemFromHwnd(pi.HWND);
        }
    }

    private VideoClip NewClip()
        {
            ClipSequenceNumber++;
            return new VideoClip(ClipSequenceNumber, _rm.WorkingPath);
        }

        public void StartRecording()
        {
            if(Win32RecIPC.GetProxy() == null)
            {
                _rm.log.Error("VideoManager.StartRecording - Win32RecIPC.GetProxy() is null");
                return;
            }
            if (this.Recording)
            {
                _rm.log.Error("VideoManager_OnStartRecording - already recording");
                return;
            }
            if (CurrentClip != null)
            {
                _rm.log.Error("VideoManager_OnStartRecording - already have a current clip");
                return;
            }

            CurrentClip = NewClip();
            // Reset before the request, so a set left by the previous clip cannot satisfy
            // EndRecording's wait for this one.
            _clipStopped.Reset();
            Win32RecIPC.GetProxy().StartRecording(CurrentClip.RawClipPathMp4);
        }

        /// <summary>
        /// Only asks the recorder to stop; the clip ends later in VideoManager_OnStopRecording.
        /// Unlike StartRecording, a missing proxy throws here.
        /// </summary>
        public void StopRecording()
        {
            if(Win32RecIPC.GetProxy() == null)
            {
                throw new Exception("Recording proxy is null");
            }
            Win32RecIPC.GetProxy().StopRecording();
        }

        public void EndRecording(bool abort = false)
        {
            _rm.log.Info($"VideoManager.EndRecording Abort={abort}");
            if(abort)
            {
                LogEvent(RecordingEvent.EventType.Abort, DateTime.Now, this.ClipSequenceNumber);
            }
            if(Win32RecIPC.GetProxy() == null)
            {
                _rm.log.Error("VideoManager.EndRecording  Recording proxy is null");
            }
            else
            {
                // A clip still running is stopped, and its stop event, which adds it to Clips, is
                // awaited before the handlers below are removed.
                if(CurrentClip != null)
                { 
                    Win32RecIPC.GetProxy().StopRecording();
                    // Waits up to 10 seconds. If no stop event arrives, the error is logged and
                    // shutdown continues, and the clip is left out of Clips.
                    if (!_clipStopped.Wait(CLIP_STOP_TIMEOUT_MS))
                        _rm.log.Error("VideoManager.EndRecording - no stop event for the last clip");
                }

                Win32RecIPC.GetProxy().OnSelectionChange -= VideoManager_OnSelectionChange;
                Win32RecIPC.GetProxy().OnStartRecording -= VideoManager_OnStartRecording;
                Win32RecIPC.GetProxy().OnStopRecording -= VideoManager_OnStopRecording;
                Win32RecIPC.GetProxy().OnVersionInfo -= VideoManager_OnVersionInfo;

                Win32RecIPC.GetProxy().OnCaptureClosed -= VideoManager_OnCaptureClosed;

                Win32RecIPC.CloseRecorderAysnc();
            }

            LogEvent(RecordingEvent.EventType.End, DateTime.Now, this.ClipSequenceNumber);
            if (abort)
            {
                // On abort, recorded clips are discarded after the End event, so later steps see
                // none.
                this.Clips = new List<VideoClip>();
            }
        }
        /// <summary>
        /// Returns the event created by the recording manager; the callers here do not use it.
        /// </summary>
        private RecordingEvent LogEvent(RecordingEvent.EventType et, DateTime? dt, int clipNum, string auxfile = null)
        {
            return _rm.LogEvent(RecordingEvent.MediaSource.Video, et, dt, clipNum, auxfile); 
        }
    }
}
