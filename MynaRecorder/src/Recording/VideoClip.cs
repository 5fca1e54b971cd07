using System;
using System.IO;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// One screen clip written by the capture helper into the working folder, with the start and
    /// stop times the helper reported.
    /// </summary>
    class VideoClip
    {
        public VideoClip(int seq, string workingPath)
        {
            Sequence = seq;
            RawClipPathMp4 = Path.Combine(workingPath, string.Format("clip{0}.mp4", seq));
        }

        public int Sequence { get; private set; }
        public string RawClipPathMp4 { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }

        public void SetStart(int seq, DateTime time)
        {
            Sequence = seq;
            Start = time;
        }

        public void SetEnd(int seq, DateTime time)
        {
            Sequence = seq;
            End = time;
        }
    }
}
