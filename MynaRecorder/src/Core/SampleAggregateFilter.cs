/*
 * Chain filter that feeds each buffer to a SampleAggregator and then always forwards it unchanged.
 * Aggregation runs when process_always is set or the controller asks for it, so with a null
 * controller only the process_always form aggregates.
 */
using System;

namespace MynaRecorder.Core
{
    internal class SampleAggregateFilter : MicrophoneDataFilter
    {
        private bool _process_always;

        public SampleAggregator SampleAggregator { get; private set; }

        public SampleAggregateFilter(int SampleRate)
        {
            SampleAggregator = new SampleAggregator(SampleRate);
        }

        public SampleAggregateFilter(SampleAggregator x, bool process_always = false)
        {
            _process_always = process_always;
            // A null aggregator is rejected here rather than failing on the first buffer.
            SampleAggregator = x ?? throw new ArgumentNullException("SampleAggregateFilter");
        }

        protected override FilterType FType()
        {
            return FilterType.SampleAggregator;
        }

        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            if (_process_always || (rc != null && rc.SampleAggregate)) SampleAggregator.ProcessBuffer(buffer, numBytes); 
            Next?.DataAvailable(buffer, numBytes, rc);
        }
    }
}
