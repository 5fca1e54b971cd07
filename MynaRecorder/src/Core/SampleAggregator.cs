/*
 * Turns 16-bit little-endian PCM into level summaries. Each sample is scaled to roughly -1..1 and
 * folded into a running min, max, and sums of positive and negative values. After every
 * NotificationCount samples, OnNotify reports those figures and the counters restart. The count
 * carries over between ProcessBuffer calls, so one notification block can span several buffers.
 */
using System;

namespace MynaRecorder.Core
{


public class SampleAggregator
{
    // volume
    private float maxValue;
    private float minValue;
        private float sumNegative;
        private float sumPositive;
    private int SampleRate;
    public double RecordingThreshold { get; set; }

    public int NotificationCount { get; private set; }
    private int count;


        public event EventHandler Restart = delegate { };
        public event EventHandler<SampleEvent> OnNotify;

        public AudioByteStream ByteStream { get; private set; }

        public void RaiseRestart()
        {
                Restart(this, EventArgs.Empty);
        }

    public SampleAggregator( int sampleRate)
    {
            SampleRate = sampleRate;
            // This gives one notification per tenth of a second of mono samples; for example,
            // 44100 Hz gives 4410. Rates below 1000 give fewer than 100 and throw.
            NotificationCount = SampleRate/10;
            if (NotificationCount < 100)
            {
                throw new ArgumentException("Invalid notification count");
            }
            Reset();
    }

    public void Reset()
    {
        count = 0;
        // Min and max restart at 0, so an all-positive block reports a minimum of 0. The sums
        // restart too, so each notification covers its own block.
        maxValue = minValue = 0;
        sumNegative = sumPositive = 0;
    }

    public static float MakeSample(byte hi, byte lo)
    {
        // Buffer bytes arrive low byte first. The short cast makes values from 0x8000 upward
        // negative: hi 0xFF, lo 0xFF gives -1, scaled to -1/32768, while hi 0x40, lo 0x00 gives
        // 16384, scaled to 0.5.
        short s = (short)(hi << 8 | lo);
            return (s / 32768f);
    }

        public void ProcessBuffer(byte[] buffer, int numBytes)
        {

            // Steps two bytes per sample and passes the byte at the higher index as hi.
            for (int index = 0; index < numBytes; index += 2)
            {
                AddSample(MakeSample(buffer[index + 1], buffer[index]));
                if (count >= NotificationCount)
                {
                    SampleCollected(new SampleEvent(minValue, maxValue, sumPositive, sumNegative, count));
                    Reset();
                }
            }
        }
        protected virtual void Finished(byte[] buffer, int numBytes)
        {
        }

        protected virtual void SampleCollected(SampleEvent e)
        {
            OnNotify?.Invoke(this, e);
        }

        private void AddSample(float value)
        {
                maxValue = Math.Max(maxValue, value);
                minValue = Math.Min(minValue, value);
                if (value < 0)
                {
                    sumNegative += value;
                }
                else
                {
                    sumPositive += value;
                }
                count++;

        }
    }
 }
