using System;

namespace MynaRecorder.Core
{
    /// <summary>
    /// Sums time across Start/Stop pairs. An optional countdown is measured against that total.
    /// </summary>
    class Stopwatch
    {
        /*
         * 
         * COUNTUP and COUNTDOWN stopwatch properties
         * 
         * 
         * SET UP 
         * 
         * OPTION A: Data entry:  _stopwatch.DueDate = dt;
         * 
         * OPTION B
         * 
         * Timer DUE DATE can be set by either 
         * one of the two constructors, or the set method on DueDate 
         * 
         * Example   _stopwatch.DueDate = DateTime.Now + new TimeSpan(0, 1, 0);  // one minute from now
         * 
         * MAKE ELAPSED TIMER AVAILABLE TO VIEWS
         * 
         *      public Stopwatch Watch { get {return _stopwatch;    } }
         *
         *  
         * DATA BINDING
         *      Bind the Watch.Elapsed from ITimerContext
         *      <TextBlock Text="{Binding Path=Watch.Elapsed, Mode=OneWay , StringFormat=mm\,ss\,fff }" />
        
         */
        private TimeSpan _aggreated;
        private DateTime? LastStart;
        TimeSpan? _countdown;

        public bool Running { get { return LastStart != null; } }
        /// <summary>
        /// The countdown is kept for the object's lifetime. Reset only clears the accumulated time.
        /// </summary>
        public Stopwatch(bool start = false, int? fromseconds = null)
        {
            if (fromseconds.HasValue)
            {
                _countdown = new TimeSpan(0, 0, fromseconds.Value);
            }
            Reset();
            if (start)
            {
                Start();
            }
        }
        public void Start()
        {
            // A second Start while running is ignored, so the lap keeps its original start time.
            if (!Running)
            {
                LastStart = DateTime.Now;
            }
        }
        public void Stop()
        {
            if (Running)
            {
                // Fold the current lap into the total before clearing LastStart, because Lap reads
                // zero once it is cleared.
                _aggreated += Lap;
                LastStart = null;
            }
        }
        public TimeSpan Lap { get { return Running ? DateTime.Now - LastStart.Value : new TimeSpan(0, 0, 0); } }
        public TimeSpan Elapsed { get { return Running ? _aggreated + Lap : _aggreated; } }
        /// <summary>
        /// Zero when there is no countdown, and negative once it has expired. For example, 60 s
        /// minus 75 s elapsed gives -15 s.
        /// </summary>
        public TimeSpan Remaining { get { return _countdown != null ? _countdown.Value - Elapsed : new TimeSpan(0); } }
        public int  TotalSeconds { get { return (int)Math.Floor(Elapsed.TotalSeconds);  }}

        public override string ToString()
        {
            // Only the Hours component is shown, so days drop out. For example, 25 h shows as 01.
            return string.Format("{0:00}:{1:00}:{2:00}:{3:000}", Elapsed.Hours, Elapsed.Minutes, Elapsed.Seconds, Elapsed.Milliseconds);
        }
        /// <summary>
        /// Reset also stops the watch.
        /// </summary>
        public void Reset() { Stop(); _aggreated = new TimeSpan(0, 0, 0); }

        public string TimeElapsedFormatted() { return string.Format("{0:00}:{1:00}:{2:00}", Elapsed.Hours, Elapsed.Minutes, Elapsed.Seconds); }
        public string TimeElapsedFormattedShort() { return string.Format("{0:00}:{1:00}", Elapsed.Minutes, Elapsed.Seconds); }
        /// <summary>
        /// Once expired, the parts go negative. For example, -15 s formats as "00:-15".
        /// </summary>
        public string TimeRemainingFormattedShort() { return string.Format("{0:00}:{1:00}", Remaining.Minutes, Remaining.Seconds); }
    }
}
