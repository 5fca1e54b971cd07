using System;
using System.Collections.Generic;
using System.Linq;

namespace MynaRecorder.Core
{
    /// <summary>
    /// Works out a quiet threshold from a recording and replays it through voice activation to
    /// report how much would be silenced.
    /// </summary>
    internal class VoiceActivationMeter
    {
        private readonly AudioByteStream Src;
        public AudioByteStream Filtered;
        public double Threshold { get; private set; }
        public AFStats Stats { get; private set; }

        public VoiceActivationMeter(AudioByteStream srcByteStream, double quiet_divisor)
        {
            if (srcByteStream == null) throw new ArgumentNullException("VoiceActivationMeter null bytestream");
            // Below 10 estimated seconds only Stats is set; Threshold stays 0 and Filtered stays
            // null.
            if (srcByteStream.TotalSeconds < 10)
            {
                Stats = new AFStats { InsufficentData = true };
                return;
            }

            Src = srcByteStream;

            // Example: an average peak of 0.3 with a divisor of 30 gives a threshold of 0.01.
            Threshold = CalculateAveragePeak() / quiet_divisor;
            ReplayWithVAFilter();
            
        }

        private void ReplayWithVAFilter()
        {
            var vaFilter = new VoiceActivationFilter(Threshold, Src.SampleRate, Src.BitsPerSample, Src.Channels);
            Filtered = new AudioByteStream(Src.SampleRate, Src.BitsPerSample, Src.Channels);
            // The filtered output is collected in Filtered for the caller.
            vaFilter.Last().Chain(new AudioByteBufferFilter(Filtered)); 

            Src.SendToFilter(vaFilter);

            Stats = vaFilter.Stats;
        }


        /// <summary>
        /// Use a really wide buffer to simulate smoothing the level over approximately the half second we use in voice activation model. 
        /// To find what is silence in this particular environment.
        /// </summary>
        /// <returns></returns>
        private double CalculateAveragePeak()
        {
            var wideSampleEventList = new List<SampleEvent>();
            // Each level event covers five seconds of samples at the source rate.
            var sa = new SampleAggregator(Src.SampleRate * 5); // 5 second buffer
            sa.OnNotify += (s, e) => wideSampleEventList.Add(e);
            Src.SendToFilter(new SampleAggregateFilter(sa, true)); // forces level events without graphical processing

            // Average throws if no event was raised, which can happen when the data is shorter
            // than one aggregation block.
            double average = wideSampleEventList.Average(x => x.AbsPeak);


            return average;
            
        }
    }
}
