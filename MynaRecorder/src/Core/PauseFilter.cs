/*
 * Forwards a buffer and reports its size to the controller only when a controller is given and is
 * not paused; otherwise the buffer goes no further.
 */
using NAudio.Wave;

namespace MynaRecorder.Core
{
    internal class PauseFilter : MicrophoneDataFilter
    {
        protected override FilterType FType()
        {
            return FilterType.Pause;
        }

        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            if (rc != null && !rc.IsPaused)
            {
                rc.AddBytesRecorded(numBytes);
                Next?.DataAvailable(buffer, numBytes, rc);
            }
        }
    }
}
