/*
 * Shared numeric settings, plus a helper that converts a sample value to decibels.
 */
using System;

namespace MynaRecorder.Core
{
    internal class AudioConstants
    {
        public const int SAMPLE_RATE_16KHZ = 16000;
        public const int SAMPLE_RATE_8KHZ = 8000;
        public const int PRECISION_16 = 16;
        public const int SAMPLE_RATE_44KHZ = 44100;
        public const int DEFAULT_MIC_LEVEL_FOR_VOICE_ACTIVATION = 90;
        public const int DEFAULT_MIC_LEVEL = 100;
        public const double PEAK_DIVISOR = 30d;

        public static double SampleToDecibels(double sample)
        {
            // Uses the power form 10·log10, so a sample of 100 gives 20 and zero gives negative
            // infinity.
            return Math.Log10(sample) * 10;
        }
    }
}
