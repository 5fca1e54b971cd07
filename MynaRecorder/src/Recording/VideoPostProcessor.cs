using log4net;
using MynaDataCommon;
using MynaRecorder.ffmpeg;
using System;
using System.Collections.Generic;
using System.IO;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// Joins the screen clips into one video on the audio's timeline, with black filler for the
    /// time before and between clips, and lays the mixed audio under it.
    /// </summary>
    class VideoPostProcessor
    {
        const int WIDTH = 640;
        const int HEIGHT = 360;
        /// <summary>
        /// One frame of the filler (5 fps); a shorter gap is not filled.
        /// </summary>
        const double MIN_GAP_SECONDS = 0.2;

        RecordingManager _rm;

        public VideoPostProcessor(RecordingManager rm)
        {
            _rm = rm;
        }

        public void AssembleMP4()
        {
            var vm = _rm.VideoMgr;
            if (vm.NumClips == 0)
                return;

            var start = _rm.GetEvent(RecordingEvent.EventType.Start, RecordingEvent.MediaSource.Audio);
            if (start == null)
            {
                _rm.log.Error("VideoPostProcessor.AssembleMP4 - no audio start event, so no timeline for the clips");
                return;
            }
            Ffmpeg.EXEPATH = _rm.FFMPEG;
            var pauseOn = _rm.GetEvents(RecordingEvent.EventType.PauseOn, RecordingEvent.MediaSource.Audio);
            var pauseOff = _rm.GetEvents(RecordingEvent.EventType.PauseOff, RecordingEvent.MediaSource.Audio);
            if (Assemble(vm.Clips, start.Time, pauseOn, pauseOff, _rm.WorkingPath, MynaGlobal.InstallDirectory, _rm.AudioMgr.MixOutputFileWav, vm.OutputFileMp4, _rm.log))
                _rm.FileReady(ProductionItem.Type.Mp4File);
        }

        /// <summary>
        /// Fills the gap before each clip from audioStart on, less the time paused in it (the
        /// audio and the clips leave paused time out), joins fillers and clips in workingFolder,
        /// then combines the result with wavFile into outFile. pauseOn[i] ends at pauseOff[i], or
        /// at the end when there is none. The filler file is taken from srcFolder. Logs to log.
        /// Returns false when no video could be made.
        /// </summary>
        internal static bool Assemble(IList<VideoClip> clips, DateTime audioStart, IList<RecordingEvent> pauseOn, IList<RecordingEvent> pauseOff,
            string workingFolder, string srcFolder, string wavFile, string outFile, ILog log)
        {
            var files = new List<string>();
            var t = audioStart;
            foreach (var clip in clips)
            {
                // A clip the helper did not write is left out and its time is filled with black.
                if (!File.Exists(clip.RawClipPathMp4))
                {
                    log.Error("VideoPostProcessor.Assemble - clip not found " + clip.RawClipPathMp4);
                    continue;
                }
                double gap = (clip.Start - t).TotalSeconds;
                for (int i = 0; i < pauseOn.Count; i++)
                {
                    var from = pauseOn[i].Time > t ? pauseOn[i].Time : t;
                    var to = i < pauseOff.Count && pauseOff[i].Time < clip.Start ? pauseOff[i].Time : clip.Start;
                    if (to > from)
                        gap -= (to - from).TotalSeconds;
                }
                if (gap >= MIN_GAP_SECONDS)
                {
                    string filler = Path.Combine(workingFolder, $"filler{clip.Sequence}.mp4");
                    Ffmpeg.GenerateFiller(filler, gap, workingFolder, srcFolder, WIDTH, HEIGHT);
                    if (File.Exists(filler))
                        files.Add(filler);
                }
                files.Add(clip.RawClipPathMp4);
                t = clip.End;
            }
            if (files.Count == 0)
                return false;

            string manifest = Path.Combine(workingFolder, "manifest.txt");
            string video = Path.Combine(workingFolder, "video.mp4");
            Ffmpeg.CreateManifest(files.ToArray(), manifest);
            Ffmpeg.Concat(manifest, video);
            if (!File.Exists(video))
            {
                log.Error("VideoPostProcessor.Assemble - ffmpeg did not join the clips");
                return false;
            }
            Ffmpeg.CombineAudio(video, wavFile, outFile);
            if (!File.Exists(outFile))
            {
                log.Error("VideoPostProcessor.Assemble - ffmpeg made no mp4 " + outFile);
                return false;
            }
            return true;
        }
    }
}
