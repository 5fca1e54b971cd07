/*
 * Tests for the microphone filter chain, VoiceActivationMeter and EchoDriftHandler. Chain links
 * filters by calling Chain on the current Last(). Each DataAvailable call passes a buffer through
 * them together with an IRecordingController. The controller supplies the pause and mute state and
 * totals the bytes passed to it. Finalise must come before the file is read back. Data moves in
 * 3200-byte buffers, a tenth of a second of 16 kHz 16-bit mono, and ReadBuffers splits a file back
 * into them.
 */
using System;
using System.IO;
using System.Linq;
using MynaRecorder.Core;
using MynaRecorder.Recording;
using NAudio.Wave;
using Xunit;

namespace MynaRecorder.Tests
{
    public class RecordingEngineTests
    {
        /// <summary>
        /// Pause and mute are settable by the test. SampleAggregate is always true, and Bytes sums
        /// every AddBytesRecorded call.
        /// </summary>
        class Controller : IRecordingController
        {
            public bool IsPaused { get; set; }
            public bool MicrophoneOn { get; set; } = true;
            public bool SampleAggregate => true;
            public int Bytes;
            public void AddBytesRecorded(int bytes) { Bytes += bytes; }
        }

        /// <summary>
        /// A tenth of a second at 16 kHz: 1600 samples alternating +level and -level.
        /// </summary>
        static byte[] Buffer(double level)
        {
            var b = new byte[3200];
            for (int i = 0; i < 1600; i++)
            {
                // With the sign alternating, every sample has magnitude level. For example, 0.5
                // gives ±16383.
                short s = (short)((i % 2 == 0 ? 1 : -1) * level * 32767);
                // Little-endian: the low byte first, then the high byte.
                b[2 * i] = (byte)s;
                b[2 * i + 1] = (byte)(s >> 8);
            }
            return b;
        }

        /// <summary>
        /// The chain in Microphone's order: pause, mute, aggregator, voice activation, writer.
        /// </summary>
        static IFilter Chain(string file, double threshold)
        {
            IFilter chain = new PauseFilter();
            chain.Last().Chain(new MuteFilter());
            chain.Last().Chain(new SampleAggregateFilter(16000));
            // A threshold of 0 leaves voice activation out of the chain.
            if (threshold > 0)
                chain.Last().Chain(new VoiceActivationFilter(threshold, 16000, 16, 1));
            chain.Last().Chain(new MicWriteFilter(new WaveFileWriter(file, new WaveFormat(16000, 1))));
            return chain;
        }

        static byte[][] ReadBuffers(string file)
        {
            using (var r = new WaveFileReader(file))
            {
                var all = new byte[r.Length];
                r.Read(all, 0, all.Length);
                // A trailing piece shorter than 3200 bytes is dropped.
                return Enumerable.Range(0, all.Length / 3200).Select(i => all.Skip(i * 3200).Take(3200).ToArray()).ToArray();
            }
        }

        [Fact]
        public void ChainDropsPausedDataZeroesMutedDataAndClosesTheFile()
        {
            var file = Path.GetTempFileName();
            var rc = new Controller();
            var chain = Chain(file, 0);
            var levels = new System.Collections.Generic.List<float>();
            ((SampleAggregateFilter)chain.FindFilter(FilterType.SampleAggregator)).SampleAggregator.OnNotify += (s, e) => levels.Add(e.AveragePos);

            // Three buffers go in: a normal one, a paused one, and a muted one.
            chain.DataAvailable(Buffer(0.5), 3200, rc);
            rc.IsPaused = true;
            chain.DataAvailable(Buffer(0.5), 3200, rc);
            rc.IsPaused = false;
            rc.MicrophoneOn = false;
            chain.DataAvailable(Buffer(0.5), 3200, rc);
            chain.Finalise();

            var buffers = ReadBuffers(file);
            // The paused buffer is not written, and the muted one is written as zeros. Only the
            // two written buffers count toward Bytes, 6400 in all. The aggregator reports 0.25 for
            // the 0.5 buffer and 0 for the muted one.
            Assert.Equal(2, buffers.Length);
            Assert.Equal(Buffer(0.5), buffers[0]);
            Assert.All(buffers[1], b => Assert.Equal(0, b));
            Assert.Equal(6400, rc.Bytes);
            Assert.Equal(new[] { 0.25f, 0f }, levels.Select(l => (float)Math.Round(l, 2)));
            // FindFilter also checks the filter it is called on, so the head finds itself.
            Assert.Same(chain, chain.FindFilter(FilterType.Pause));
            Assert.IsType<MicWriteFilter>(chain.FindFilter(FilterType.SaveToFile));
        }

        [Fact]
        public void VoiceActivationSilencesQuietRunsAndKeepsLoudOnes()
        {
            var file = Path.GetTempFileName();
            var rc = new Controller();
            var chain = Chain(file, 0.01);
            // 0.5 s quiet, 0.5 s loud, then 1 s quiet, against a threshold of 0.01.
            var levels = Enumerable.Repeat(0.001, 5).Concat(Enumerable.Repeat(0.5, 5)).Concat(Enumerable.Repeat(0.001, 10));

            foreach (var level in levels)
                chain.DataAvailable(Buffer(level), 3200, rc);
            chain.Finalise();

            var buffers = ReadBuffers(file);
            // Silenced buffers are written as zeros rather than dropped, so all 20 remain. The 5
            // quiet buffers right after speech are kept as they are. Only the later 5 are zeroed.
            Assert.Equal(20, buffers.Length);
            Assert.All(buffers.Take(5), b => Assert.All(b, x => Assert.Equal(0, x)));
            Assert.All(buffers.Skip(5).Take(5), b => Assert.Equal(Buffer(0.5), b));
            Assert.All(buffers.Skip(10).Take(5), b => Assert.Equal(Buffer(0.001), b));
            Assert.All(buffers.Skip(15), b => Assert.All(b, x => Assert.Equal(0, x)));
        }

        static AudioByteStream Recording(int seconds)
        {
            var abs = new AudioByteStream(16000, 16, 1);
            // Even seconds are loud at 0.5 and odd seconds quiet at 0.005, with 10 buffers per
            // second.
            for (int s = 0; s < seconds; s++)
                for (int i = 0; i < 10; i++)
                    abs.Add(Buffer(s % 2 == 0 ? 0.5 : 0.005), 3200);
            return abs;
        }

        [Fact]
        public void VoiceActivationMeterFindsTheQuietThresholdOfARecording()
        {
            var vam = new VoiceActivationMeter(Recording(11), 30);

            // Half-second peaks: 12 blocks at 0.5 and 10 at 0.005, averaged and divided by 30.
            Assert.InRange(vam.Threshold, 0.0091, 0.0093);
            Assert.False(vam.Stats.InsufficentData);
            // 11 s of 10 buffers each gives 110 buffers flushed. Filtered keeps all of them,
            // silenced ones included, at 3200 bytes each.
            Assert.Equal(110, vam.Stats.BuffersFlushed);
            Assert.Equal(25, vam.Stats.BuffersSilenced);
            Assert.Equal(110 * 3200, vam.Filtered.TotalBytes);

            // 9 s counts as too little data: the threshold stays 0 and no filtered stream is
            // built.
            var tooShort = new VoiceActivationMeter(Recording(9), 30);
            Assert.True(tooShort.Stats.InsufficentData);
            Assert.Equal(0, tooShort.Threshold);
            Assert.Null(tooShort.Filtered);
        }

        [Fact]
        public void EchoDriftHandlerFillsTheSpeakerFileUpToTheMicTimeline()
        {
            var speaker = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            // The speaker format runs at 384000 bytes a second with a block align of 8. The mic
            // format runs at 32000 bytes a second.
            var handler = new EchoDriftHandler(speaker, new WaveFormat(16000, 1));
            var file = Path.GetTempFileName();
            var tenth = new byte[38400];
            using (var writer = new WaveFileWriter(file, speaker))
            {
                // 64000 mic bytes are 2 s, which is 768000 speaker bytes. After 38400 real bytes,
                // 729600 of filler make up the difference.
                handler.OnMicDataRecorded(64000);
                writer.Write(tenth, 0, tenth.Length);
                handler.SourceSpeakers_DataAvailable(writer, new WaveInEventArgs(tenth, tenth.Length));
                Assert.Equal(768000, writer.Length);
                Assert.Equal(729600, handler.TotalFillerBytesInserted);

                handler.OnMicDataRecorded(6400);
                writer.Write(tenth, 0, tenth.Length);
                handler.SourceSpeakers_DataAvailable(writer, new WaveInEventArgs(tenth, tenth.Length));
                // 0.2 s more of mic and 0.1 s more of speaker add no filler. The speaker total is
                // 768000 + 38400.
                Assert.Equal(806400, handler.SpeakerTotalBytes);
                Assert.Equal(729600, handler.TotalFillerBytesInserted);

                // Even 3 mic bytes leave the adjusted mic total a whole number of speaker blocks.
                handler.OnMicDataRecorded(3);
                Assert.Equal(0, handler.MicTotalBytesAdjusted % speaker.BlockAlign);
            }
        }
    }
}
