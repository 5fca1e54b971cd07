namespace MynaRecorder.Core
{
    /// <summary>
    /// One stage of the microphone filter chain; see MicrophoneDataFilter.
    /// </summary>
    internal interface IFilter
    {
        FilterType Type { get; }
        IFilter Next { get; }
        void DataAvailable(byte[] buffer, int numbytes, IRecordingController rc);
        void Finalise();
        IFilter Last();
        IFilter FindFilter(FilterType t);
        IFilter Chain(IFilter f);
    }
}
