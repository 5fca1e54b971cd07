/*
 * Controller that never pauses, keeps the microphone on, always asks for sample aggregation and
 * ignores recorded byte counts.
 */
namespace MynaRecorder.Core
{
    public class DefaultRecordingController : IRecordingController
    {
        public bool IsPaused => false;

        public bool MicrophoneOn => true; 

        public bool SampleAggregate => true;

        public void AddBytesRecorded(int bytes)
        {
             
        }
    }
}
