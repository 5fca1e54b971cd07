using NAudio.Wave;
using System;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// Keeps the speaker file on the microphone's timeline. Loopback capture delivers nothing while
    /// nothing plays, so the speaker file can fall behind the mic file; when it does, block-aligned
    /// silence is appended to the speaker writer.
    /// </summary>
    class EchoDriftHandler
    {
        private readonly WaveFormat _speakerFormat;
        private readonly WaveFormat _micFormat;

        public long MicTotalBytes { get; private set; }
        public long SpeakerTotalBytes { get; private set; }
        public long TotalFillerBytesInserted { get; private set; }

        /// <summary>
        /// Half a second of speaker audio. Mic and loopback buffers arrive at different sizes, so
        /// the two counts always differ by a little; only a larger lag is filled.
        /// </summary>
        private long ToleranceBytes { get { return _speakerFormat.AverageBytesPerSecond / 2; } }

        public EchoDriftHandler(WaveFormat speakerFormat, WaveFormat micFormat)
        {
            _speakerFormat = speakerFormat;
            _micFormat = micFormat;
        }

        /// <summary>
        /// The mic byte count at the speaker format's byte rate, whole blocks only.
        /// </summary>
        public long MicTotalBytesAdjusted
        {
            get
            {
                long bytes = (long)(MicTotalBytes * (double)_speakerFormat.AverageBytesPerSecond / _micFormat.AverageBytesPerSecond);
                return bytes - bytes % _speakerFormat.BlockAlign;
            }
        }

        public void OnMicDataRecorded(int numBytes)
        {
            MicTotalBytes += numBytes;
        }

        /// <summary>
        /// Called after each speaker buffer has been written to writer.
        /// </summary>
        public void SourceSpeakers_DataAvailable(WaveFileWriter writer, WaveInEventArgs a)
        {
            SpeakerTotalBytes += a.BytesRecorded;
            long behind = MicTotalBytesAdjusted - SpeakerTotalBytes;
            if (behind <= ToleranceBytes)
                return;

            behind -= behind % _speakerFormat.BlockAlign;
            var silence = new byte[Math.Min(behind, _speakerFormat.AverageBytesPerSecond)];
            for (long left = behind; left > 0; left -= silence.Length)
            {
                writer.Write(silence, 0, (int)Math.Min(left, silence.Length));
            }
            SpeakerTotalBytes += behind;
            TotalFillerBytesInserted += behind;
        }
    }
}
