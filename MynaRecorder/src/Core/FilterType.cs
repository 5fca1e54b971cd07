using System;

namespace MynaRecorder.Core
{
    /// <summary>
    /// Stages of the microphone filter chain, as bits of RecordingProperties.Filters and
    /// Microphone.MicMode. Microphone always adds SampleAggregator, Pause and Mute (49).
    /// </summary>
    [Flags]
    public enum FilterType : uint
    {
        SampleAggregator = 1,
        SaveToFile = 2,
        VoiceActivation = 4,
        MemoryBuffer = 8,
        Pause = 16,
        Mute = 32,
    }
}
