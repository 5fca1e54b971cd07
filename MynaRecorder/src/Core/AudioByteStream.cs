/*
 * Collects copies of captured buffers in arrival order, keeps a running byte total and the largest
 * buffer size, and works out durations from them. The held buffers can be joined into one array,
 * played or written as a WAV file through NAudio, or replayed one by one into a filter chain. Add
 * and RemoveFirst keep TotalBytes equal to the sum of the held buffers' sizes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace MynaRecorder.Core
{
    /// <summary>
    /// Holds captured buffers in arrival order; TotalBytes counts the bytes held.
    /// </summary>
    public class AudioByteStream : IEnumerable<AudioBuffer>
    {
        public int TotalBytes { get; private set; }
        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public int BitsPerSample { get; private set; }
        public int MaxBufferSize { get; private set; }

        private readonly List<AudioBuffer> _buffers = new List<AudioBuffer>();


        public AudioByteStream(int sampleRate, int bitspersample, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitspersample;
        }

        public AudioBuffer Add(byte[] buffer, int numBytes)
        {
            // The largest size is kept even after its buffer is removed, and it is what
            // SecondsPerBuffer uses.
            MaxBufferSize = Math.Max(MaxBufferSize, numBytes);
            var b = new AudioBuffer(buffer, numBytes);
            _buffers.Add(b);
            TotalBytes += numBytes;
            return b;
        }

        public int BytesPerSample => BitsPerSample / 8;

        public AudioBuffer RemoveFirst()
        {
            if (NumBuffers == 0) return null;
            var b = _buffers[0];
            _buffers.RemoveAt(0);
            TotalBytes -= b.NumBytes;
            return b;
        }

        public int NumBuffers => _buffers.Count;
        /// <summary>
        /// Treats every buffer as being as long as the largest and divides integer-wise: 3200 bytes
        /// at 16 bits is 1600 samples, and 1600 over 16000 Hz gives 0.1 s, so 100 buffers give a
        /// TotalSeconds of 10.
        /// </summary>
        public double SecondsPerBuffer => (MaxBufferSize / BytesPerSample) / (double)SampleRate;
        public double TotalSeconds => NumBuffers * SecondsPerBuffer;

        public byte[] CombinedByteStream()
        {
            // Returns null, not an empty array, when nothing is held.
            if (TotalBytes == 0) return null;
            var ret = new byte[TotalBytes];
            var ptr = 0;
            foreach (var ab in _buffers)
            {
                Array.Copy(ab.Buffer, 0, ret, ptr, ab.NumBytes);
                ptr += ab.NumBytes;
            }

            return ret;
        }

        private void PlayAsync(WaveOut waveOut)
        {
            // NAudio's WaveFormat(rate, channels) is 16-bit PCM, so the bytes are played as 16-bit
            // whatever BitsPerSample says.
            var stream = new RawSourceWaveStream(new MemoryStream(CombinedByteStream()), new WaveFormat(SampleRate, Channels));
            waveOut.Init(stream);
            waveOut.Play();

        }

        public void Play(WaveOut waveOut)
        {
            // Playback runs on a started task, so this returns without waiting, and any exception
            // stays on that task.
            Task t = new Task(() => { PlayAsync(waveOut); });
            t.Start();
        }

        public void SaveWav(string filename)
        {
            using (WaveFileWriter wfw = new WaveFileWriter(filename, new WaveFormat(SampleRate, Channels)))
            {
                foreach (var ab in _buffers)
                {
                    wfw.Write(ab.Buffer, 0, ab.NumBytes);
                }
                wfw.Dispose();
            }
        }

        internal void SendToFilter(IFilter f)
        {
            foreach (var ab in _buffers)
            {
                // Each buffer goes out with a null controller, so a PauseFilter passes nothing on
                // and a SampleAggregateFilter processes only when built with process_always;
                // Finalise then runs once down the chain.
                f?.DataAvailable(ab.Buffer, ab.NumBytes, null);
            }
            f?.Finalise();
        }

        #region IEnumberable

        public IEnumerator<AudioBuffer> GetEnumerator()
        {
            return _buffers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _buffers.GetEnumerator();
        }

        #endregion

    }
}
