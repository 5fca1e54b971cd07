/*
 * Keeps a private copy of one captured buffer, and can zero it or mark it quiet by comparing its
 * mean absolute sample with a given level.
 */
using System;

namespace MynaRecorder.Core
{
    public class AudioBuffer
    {
        public AudioBuffer(byte[] buf, int numBytes)
        {
            // Only the first numBytes are copied, so the caller can reuse its array without
            // changing this buffer.
            Buffer = new byte[numBytes];
            Array.Copy(buf, Buffer, numBytes);
            NumBytes = numBytes;
        }

        public byte[] Buffer { get; private set; }
        public int NumBytes { get; private set; }
        public bool Quiet { get; private set; }

        public void Clear()
        {
            Array.Clear(Buffer, 0, NumBytes);
        }

        private float BufferAverageSample()
        {
            float sum = 0;
            var samples = 0;
            // Steps two bytes at a time and passes the byte at i+1 before the byte at i to
            // MakeSample, so NumBytes is read as a run of two-byte samples.
            for (var i = 0; i < NumBytes; i = i + 2)
            {
                var sample = SampleAggregator.MakeSample(Buffer[i + 1], Buffer[i]);
                sum += Math.Abs(sample);
                samples++;
            }

            return sum / samples;
        }

        internal void SetQuiet(double quietLevel)
        {
            // A mean exactly equal to the level also counts as quiet.
            Quiet = BufferAverageSample() <= (float)quietLevel;
        }
    }
}
