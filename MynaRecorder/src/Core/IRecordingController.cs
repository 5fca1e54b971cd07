namespace MynaRecorder.Core
{
    /// <summary>
    /// The recording state the filter chain reads for each buffer, and where it counts recorded bytes.
    /// </summary>
    public interface IRecordingController
    {
        bool IsPaused { get; }
        bool MicrophoneOn { get; }
        bool SampleAggregate { get; }
        void AddBytesRecorded(int bytes);
    }
}
