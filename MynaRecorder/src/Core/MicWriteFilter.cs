/*
 * Chain filter that writes each buffer to a WAV writer before passing it on; Finalise disposes the
 * writer and drops it, so data that arrives afterwards is only forwarded, not written.
 */
using NAudio.Wave;

namespace MynaRecorder.Core
{
    internal class MicWriteFilter : MicrophoneDataFilter
    {
        private WaveFileWriter MicWriter { get; set; }

        public MicWriteFilter(WaveFileWriter micWriter)
        {
            MicWriter = micWriter;
        }

        protected override FilterType FType()
        {
            return FilterType.SaveToFile;
        }

        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            MicWriter?.Write(buffer, 0, numBytes);
            Next?.DataAvailable(buffer, numBytes, rc);
        }

        public override void Finalise()
        {
            MicWriter?.Dispose();
            MicWriter = null;
            base.Finalise();
        }
    }
}
