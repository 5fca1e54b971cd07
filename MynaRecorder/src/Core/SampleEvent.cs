/*
 * Event data for one block of samples: the extremes, the sample count, and the positive and
 * negative sums turned into averages by dividing by the count.
 */
using System;
using System.Diagnostics;

namespace MynaRecorder.Core
{
    public class SampleEvent : EventArgs
    {

        [DebuggerStepThrough]
        public SampleEvent(float minValue, float maxValue, float sumPositive, float sumNegative, int numSamples)
        {
            MaxSample = maxValue;
            MinSample = minValue;
            NumSamples = numSamples;

            AverageNeg = sumNegative / NumSamples;
            AveragePos = sumPositive / NumSamples;
        }

        public float MaxSample { get; private set; }
        public float MinSample { get; private set; }
        public float AverageNeg { get; private set; }
        public float AveragePos { get; private set; }
        public int NumSamples { get; private set; }
        public int BufferIndex { get; private set; }
        public double ThresholdDelta { get; private set; }
        /// <summary>
        /// Counts two bytes per sample, so 800 samples give 1600 bytes.
        /// </summary>
        public int BytesProcessed => NumSamples * 2;
        /// <summary>
        /// The larger magnitude of the two extremes: a max of 0.4 and a min of -0.7 give 0.7.
        /// </summary>
        public float AbsPeak => Math.Max(MaxSample, Math.Abs(MinSample));

        public override string ToString()
        {
            // Comma-separated count, max, min, peak, positive average and negative average, each
            // value except the count scaled by 100.
            return $"{NumSamples},{MaxSample * 100 },{MinSample * 100},{AbsPeak * 100},{AveragePos * 100},{AverageNeg * 100}";
        }
    }
}
