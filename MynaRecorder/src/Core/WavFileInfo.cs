/*
 * Reads a WAV file's format and data length once, in the constructor, and derives a bit rate and
 * duration from them. A missing file only sets FileNotFound and leaves the numeric values at zero;
 * any other read error propagates to the caller.
 */
using NAudio.Wave;
using System;
using System.IO;

namespace MynaRecorder.Core
{
    class WavFileInfo
    {
        public bool FileNotFound { get; private set; }

        public WavFileInfo(string infile)
        {
            Filename = infile;

            try
            {
                using (WaveFileReader wfr = new WaveFileReader(infile))
                {
                    Length = wfr.Length;
                    BitsPerSample = wfr.WaveFormat.BitsPerSample;
                    SampleRate = wfr.WaveFormat.SampleRate;
                    Encoding = wfr.WaveFormat.Encoding.ToString();
                    Channels = wfr.WaveFormat.Channels;
                }
            }
            catch (FileNotFoundException)
            {
                FileNotFound = true;
            }
        }

        public string Filename { get; private set; }

        /// <summary>
        /// Sample rate times bits per sample, without the channel count. For example, 44100 Hz at
        /// 16 bits gives 705600, which BitRate shows as "705  kbps".
        /// </summary>
        public int BitsPerSecond { get { return SampleRate * BitsPerSample; } }

        public int Channels { get; private set; }

        public int BitsPerSample { get; private set; }

        public int SampleRate { get; private set; }

        public string Encoding { get; private set; }

        public string BitRate { get { return $"{BitsPerSecond / 1000}  kbps"; } }

        public long Length { get; private set; }


        /// <summary>
        /// Converts data bytes to bits, then divides by channels and by the per-channel bit rate.
        /// For example, 176400 bytes of 2-channel, 44100 Hz, 16-bit audio give 1411200 / 2 / 705600
        /// = 1.0 seconds.
        /// </summary>
        public double DurationSeconds { get { return (Length * 8d) / Channels / BitsPerSecond; } }
        public double DurationMiliseconds { get { return 1000 * this.DurationSeconds; } }

        public void Dump()
        {
            System.Console.WriteLine("FILENAME  = " + Filename);
            System.Console.WriteLine($"FILELENGTH  = {Length} bytes");
            System.Console.WriteLine($"CHANNELS  = {Channels}");
            System.Console.WriteLine($"SAMPLE RATE = {SampleRate}");
            System.Console.WriteLine($"BITS PER SAMPLE = {BitsPerSample}");
            System.Console.WriteLine("BITRATE = " + BitRate);
            System.Console.WriteLine("ENCODING = " + Encoding);
            System.Console.WriteLine($"DURATION = {DurationSeconds} seconds");

        }
    }
}
