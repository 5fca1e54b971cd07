/*
 * Chain filter that appends a copy of each buffer it receives to an AudioByteStream, then passes
 * the same buffer and controller on unchanged; with the second constructor the caller supplies the
 * stream and can read the collected audio after the chain runs.
 */
using NAudio.Wave;

namespace MynaRecorder.Core
{
    internal class AudioByteBufferFilter : MicrophoneDataFilter
    {
        public AudioByteStream ByteSteam { get; private set; }

        public AudioByteBufferFilter(int sampleRate, int bitspersample, int channels)
        {
            ByteSteam = new AudioByteStream(sampleRate, bitspersample, channels);
        }

        public AudioByteBufferFilter(AudioByteStream abs)
        {
            ByteSteam = abs;
        }

        protected override FilterType FType()
        {
            return FilterType.MemoryBuffer;
        }

        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            ByteSteam.Add(buffer, numBytes);
            Next?.DataAvailable(buffer, numBytes, rc);
        }
    }
}
