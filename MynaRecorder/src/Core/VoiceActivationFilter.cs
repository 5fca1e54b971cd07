/*
 * Gates audio by loudness with hysteresis. Each incoming buffer is copied into an internal
 * AudioByteStream and marked quiet or noisy against the threshold. Buffers wait there until a
 * state change or Finalise flushes them downstream, zeroed while the state is Low and unchanged
 * while it is High. Downstream filters receive these buffers with a null controller, and Stats
 * counts what came in, what went out and what was silenced.
 */
using System;

namespace MynaRecorder.Core
{
    internal class VoiceActivationFilter : MicrophoneDataFilter
    {

        #region Enums
        private enum State
        {
            Low, High
        }
        #endregion

        #region Constants
        /// <summary>
        /// These are counts of successive buffers: three noisy buffers switch Low to High, and five
        /// quiet ones switch High to Low.
        /// </summary>
        public const int THREE_TENTHS_OF_A_SECOND = 3;
        public const int HALFSECOND = 5;
        public const int FIFTH_OF_A_SECOND = 2;
        #endregion

        private double _recThreshold;
        private State _state = State.Low;
        private int _quiet_successive;
        private int _noisy_successive;
        private AudioBuffer _prev;

        public AFStats Stats { get; private set; } = new AFStats();

         public AudioByteStream ByteSteam { get; private set; }

        public VoiceActivationFilter(double recordingThreshold, int samplerate, int bps, int channels)
        {
            Stats.Threshold = recordingThreshold;
            _recThreshold = recordingThreshold;
            ByteSteam = new AudioByteStream(samplerate, bps, channels);
        }

        private void SetCounters(AudioBuffer b)
        {
            if (_prev != null && b.Quiet != _prev.Quiet)
            { // if current buffer state switch, reset successive counters
                _quiet_successive = 0;
                _noisy_successive = 0;
            }

            if (b.Quiet)
                _quiet_successive++;
            else
                _noisy_successive++;
        }

        protected override FilterType FType()
        {
            return FilterType.VoiceActivation;
        }
        
        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            Stats.BuffersProcessed++;
            var b = ByteSteam.Add(buffer, numBytes);
            b.SetQuiet(_recThreshold);
            SetCounters(b);

            // This implements the hysteresis or delay between quiet and loud!
            if (_state == State.High)
            {
                // The == test makes the switch fire once, on the fifth quiet buffer in a row; the
                // flush runs while the state is still High, so the trailing quiet buffers pass
                // unchanged.
                if (_quiet_successive == HALFSECOND)
                {
                    Flush();
                    _state = State.Low;
                }
            }
            else // state low or not yet initalized
            {
                if (_noisy_successive == THREE_TENTHS_OF_A_SECOND)
                { 
                    // If the stream holds Q Q N N N, Flush(3) zeros and sends the two older quiet
                    // buffers, and once the state is High, Flush() sends the three noisy ones
                    // intact.
                    Flush(THREE_TENTHS_OF_A_SECOND);
                    _state = State.High;
                    Flush();
                }
            }
            _prev = b;
        }


        public override void Finalise()
        {
            Flush();
            base.Finalise();
        }

       
        private void Flush(int? exclusions = null)
        {
            var numBuffers = ByteSteam.NumBuffers;
            if (exclusions != null) numBuffers -= exclusions.Value;
            while (numBuffers > 0)
            {
                var b = ByteSteam.RemoveFirst();
                // Clear zeros the stored copy, not the caller's original array.
                if (_state == State.Low)
                {
                    b.Clear();
                    Stats.BuffersSilenced++;
                } 

                Stats.BuffersFlushed++;
                Next?.DataAvailable(b.Buffer, b.NumBytes, null);
                numBuffers--;
            }
        }

    }
}
