/*
 * Tests for the work done after a recording: AudioPostProcessor.Mix, the Ffmpeg helpers,
 * VideoPostProcessor.Assemble, JsonTemplateData and TranscriptionPostProcessor.Transcribe. Inputs
 * are built in the tests. Wav writes tone and silence parts, and the clips are made with ffmpeg's
 * lavfi colour source. Outputs are checked through Rms for channel levels and through Repo.Probe
 * and Repo.Seconds for stream facts. Shipped files such as the filler and the JSON template are
 * read from MynaGlobal.InstallDirectory, the test output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using MynaDataCommon;
using MynaRecorder.ffmpeg;
using MynaRecorder.Recording;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MynaRecorder.Tests
{
    /// <summary>
    /// The file work after a recording: mixdown, mp3, video assembly, .json and transcript, run
    /// through Debian's ffmpeg and the stand-in recogniser in stubs/.
    /// </summary>
    public class PostProductionTests
    {
        /// <summary>
        /// These are static globals, so each test sets them again. Ffmpeg.EXEPATH points at the
        /// ffmpeg under stubs/ in the repository root.
        /// </summary>
        public PostProductionTests()
        {
            MynaGlobal.Log = LogManager.GetLogger("tests");
            MynaGlobal.InstallDirectory = AppContext.BaseDirectory;
            Ffmpeg.EXEPATH = Path.Combine(Repo.Root, "stubs", "ffmpeg");
        }

        /// <summary>
        /// Writes a wav of the given parts, each a tone (frequency 0 for silence) of some seconds,
        /// the same in every channel. 32-bit formats are written as float.
        /// </summary>
        static string Wav(string file, WaveFormat format, double level, params (double freq, double seconds)[] parts)
        {
            // Samples are interleaved: each frame repeats the same value once per channel.
            var samples = new List<float>();
            foreach (var (freq, seconds) in parts)
            {
                // The frame count per part is truncated. For example, 1.5 s at 16000 Hz gives
                // 24000 frames. The sine phase restarts at 0 for each part.
                for (int i = 0; i < (int)(seconds * format.SampleRate); i++)
                {
                    // A frequency of 0 gives sin(0) = 0 for every frame, which is how silence is
                    // written. The level is the peak amplitude.
                    float v = (float)(level * Math.Sin(2 * Math.PI * freq * i / format.SampleRate));
                    samples.AddRange(Enumerable.Repeat(v, format.Channels));
                }
            }
            byte[] bytes;
            // 32-bit data is a raw copy of the floats, 4 bytes each. Otherwise each sample is
            // scaled by 32767 to a short and written as 2 bytes.
            if (format.BitsPerSample == 32)
            {
                bytes = new byte[samples.Count * 4];
                Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            }
            else
            {
                bytes = samples.SelectMany(s => BitConverter.GetBytes((short)(s * 32767))).ToArray();
            }
            // The header is written from the format passed in, so a WaveFormatExtensible input
            // stays extensible.
            using (var w = new WaveFileWriter(file, format))
                w.Write(bytes, 0, bytes.Length);
            return file;
        }

        /// <summary>
        /// Root mean square of each channel over the given span.
        /// </summary>
        static double[] Rms(string file, double from, double to)
        {
            using (var r = new WaveFileReader(file))
            {
                var sp = r.ToSampleProvider();
                int ch = r.WaveFormat.Channels, rate = r.WaveFormat.SampleRate;
                // The buffer is sized for the whole file plus one frame across all channels. n is
                // the number of samples actually read.
                var all = new float[(int)(r.TotalTime.TotalSeconds * rate + 1) * ch];
                int n = sp.Read(all, 0, all.Length);
                // Frames from from*rate on, for (to-from)*rate frames, keeping only those whole
                // within what was read. For example, at 8000 Hz the span 0.2–1.0 s covers frames
                // 1600 to 7999.
                var frames = Enumerable.Range((int)(from * rate), (int)((to - from) * rate)).Where(f => (f + 1) * ch <= n);
                // Gives the square root of the mean square for each channel. A sine of peak A has
                // an RMS of A/√2, so 0.5 gives about 0.354 and 0.1 about 0.071, which is where the
                // bounds used below come from.
                return Enumerable.Range(0, ch).Select(c => Math.Sqrt(frames.Average(f => (double)all[f * ch + c] * all[f * ch + c]))).ToArray();
            }
        }

        [Theory]
        [InlineData(1, 16000, 3.0, 2.0, false)]
        [InlineData(2, 8000, 2.0, 3.0, true)]
        public void MixPutsTheMicOnItsChannelAtTheRateAndLengthAsked(int micChannel, int rate, double micSeconds, double speakerSeconds, bool mono)
        {
            var dir = CalendarTests.NewFolder();
            var mic = Wav(Path.Combine(dir, "raw.mic.wav"), new WaveFormat(16000, 16, 1), 0.5, (440, micSeconds));
            // The loopback device's own format: extensible 32-bit float stereo.
            var speakers = Wav(Path.Combine(dir, "raw.speaker.wav"), new WaveFormatExtensible(48000, 32, 2), 0.1, (1000, speakerSeconds));
            var wav = Path.Combine(dir, "m1.wav.wav");

            // micChannel is 1-based; the speakers go on the other channel. The output must be
            // stereo 16-bit at the requested rate and as long as the longer input, which is 3 s in
            // both rows.
            AudioPostProcessor.Mix(mic, speakers, wav, micChannel, rate);

            var info = new Core.WavFileInfo(wav);
            Assert.Equal((2, 16, rate), (info.Channels, info.BitsPerSample, info.SampleRate));
            Assert.InRange(info.DurationSeconds, 2.95, 3.05);
            // Both play in the first second, the mic louder; only the longer input in the last.
            var head = Rms(wav, 0.2, 1.0);
            var tail = Rms(wav, 2.3, 2.9);
            // The mic channel holds about 0.354. The other channel holds about 0.071, a single 0.1
            // speaker channel's level, so the two speaker channels do not add up to 0.141.
            Assert.True(head[micChannel - 1] > 0.3 && head[2 - micChannel] > 0.05 && head[2 - micChannel] < 0.1);
            // The channel carrying the longer input. In row 2 the mic lasts 2 s and the speakers 3
            // s with micChannel 2, so this is channel 1. The span 2.3–2.9 s lies past the 2 s
            // input, so the other channel must be near silent there.
            int longer = micSeconds > speakerSeconds ? micChannel : 3 - micChannel;
            Assert.True(tail[longer - 1] > 0.05 && tail[2 - longer] < 0.001);

            var mp3 = Path.Combine(dir, "m1.wav.mp3");
            // The mono flag decides whether the mp3 has 1 or 2 channels, as read back by ffprobe.
            Ffmpeg.EncodeMp3(wav, mp3, mono);
            Assert.Equal(mono ? "1" : "2", Repo.Probe(mp3, "stream=channels"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1.5)]
        public void ClipsAreJoinedOnTheAudioTimelineWithTheMixedAudio(double paused)
        {
            var dir = CalendarTests.NewFolder();
            var start = new DateTime(2024, 5, 6, 10, 0, 0);
            var clips = new List<VideoClip>();
            // Black 0-3 s, clip 3-5 s, black 5-7 s (paused from 5.5 s on), clip 7-9 s.
            var pauseOn = new List<RecordingEvent>();
            var pauseOff = new List<RecordingEvent>();
            // A pause from 5.5 s for paused seconds takes that time off the timeline. That is why
            // the audio is 9 - paused seconds long and the joined video must match it within 0.4
            // s.
            if (paused > 0)
            {
                pauseOn.Add(new AudioRecordingEvent(RecordingEvent.EventType.PauseOn, start.AddSeconds(5.5)));
                pauseOff.Add(new AudioRecordingEvent(RecordingEvent.EventType.PauseOff, start.AddSeconds(5.5 + paused)));
            }
            for (int i = 0; i < 2; i++)
            {
                var clip = new VideoClip(i, dir);
                clip.SetStart(i, start.AddSeconds(3 + 4 * i));
                clip.SetEnd(i, start.AddSeconds(5 + 4 * i));
                // Each clip is 2 s of red at 5 fps. -g 1 makes every frame a keyframe and -bf 0
                // leaves out B-frames, so a clip can be cut or joined at any frame.
                Repo.Run("ffmpeg", $"-v error -y -f lavfi -i color=c=red:s=640x360:r=5 -t 2 -c:v libx264 -pix_fmt yuv420p -g 1 -bf 0 \"{clip.RawClipPathMp4}\"");
                clips.Add(clip);
            }
            var wav = Wav(Path.Combine(dir, "m1.wav.wav"), new WaveFormat(16000, 16, 2), 0.5, (440, 9 - paused));
            var mp4 = Path.Combine(dir, "m1.wav.mp4");

            // Assemble returns true on success. It leaves the joined picture as video.mp4 in dir
            // and writes the final mp4 with the mixed audio.
            Assert.True(VideoPostProcessor.Assemble(clips, start, pauseOn, pauseOff, dir, MynaGlobal.InstallDirectory, wav, mp4, MynaGlobal.Log));

            Assert.InRange(Repo.Seconds(Repo.Probe(Path.Combine(dir, "video.mp4"), "format=duration")), 8.6 - paused, 9.4 - paused);
            // ffprobe prints one codec_type per line in stream order, so this asserts the video
            // stream comes first, then the audio.
            Assert.Equal("video\naudio", Repo.Probe(mp4, "stream=codec_type"));
        }

        /// <summary>
        /// The shipped filler is 600 s long, as the join test below shows, so 700 s needs at least
        /// two copies cut down to length.
        /// </summary>
        [Fact]
        public void FillerLongerThanTheShippedOneIsMadeFromCopies()
        {
            var dir = CalendarTests.NewFolder();
            var filler = Path.Combine(dir, "filler.mp4");

            Ffmpeg.GenerateFiller(filler, 700, dir, MynaGlobal.InstallDirectory, 640, 360);

            Assert.InRange(Repo.Seconds(Repo.Probe(filler, "format=duration")), 699, 701);
        }

        /// <summary>
        /// The first Concat leaves a 600 s joined.mp4. The second must replace that file rather
        /// than keep it, giving two copies, 1200 s.
        /// </summary>
        [Fact]
        public void AJoinReplacesAFileOfTheSameName()
        {
            var dir = CalendarTests.NewFolder();
            var shipped = Path.Combine(MynaGlobal.InstallDirectory, "filler_black_800k_600s.mp4");
            var manifest = Path.Combine(dir, "manifest.txt");
            var joined = Path.Combine(dir, "joined.mp4");
            Ffmpeg.CreateManifest(new[] { shipped }, manifest);
            Ffmpeg.Concat(manifest, joined);

            Ffmpeg.CreateManifest(new[] { shipped, shipped }, manifest);
            Ffmpeg.Concat(manifest, joined);

            Assert.InRange(Repo.Seconds(Repo.Probe(joined, "format=duration")), 1199, 1201);
        }

        [Fact]
        public void FillerOfPartSecondsIsCutInACommaDecimalCulture()
        {
            var dir = CalendarTests.NewFolder();
            var filler = Path.Combine(dir, "filler.mp4");
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 3.4 formats as "3,4". The length must still reach ffmpeg as 3.4 s. The
            // culture is restored in finally so later tests run unchanged.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Ffmpeg.GenerateFiller(filler, 3.4, dir, MynaGlobal.InstallDirectory, 640, 360);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.InRange(Repo.Seconds(Repo.Probe(filler, "format=duration")), 3.2, 3.6);
        }

        [Fact]
        public void JsonFromTheShippedTemplateReadsBackTheSameValues()
        {
            // The title's quote and newline must survive escaping. Bookmarks is given without
            // braces and must come back wrapped in them.
            var data = new JsonTemplateData("m1.json")
            {
                MeetingTitle = "Say \"hi\"\nthen go",
                IsAdHoc = true,
                Bookmarks = "\"0\":\"00:00:05.000\",\"1\":\"00:01:02.250\"",
                VAThreshold = 0.25,
                MicChannel = 2,
                SampleRate = 8000,
                Wavfilename = @"C:\Users\me\Myna\m1.wav.wav",
            };
            var template = File.ReadAllText(Path.Combine(MynaGlobal.InstallDirectory, "recording-template.json"));

            // With true as the second argument, recording.audiotype is written as "Mono".
            var text = data.WriteToTemplate(template, true);

            Assert.Equal("Mono", (string)JObject.Parse(text)["recording"]["audiotype"]);
            var file = Path.Combine(CalendarTests.NewFolder(), "m1.json");
            File.WriteAllText(file, text);
            var back = JsonTemplateData.FromJson(file);
            Assert.Equal(data.MeetingTitle, back.MeetingTitle);
            Assert.True(back.IsAdHoc);
            Assert.Equal("{" + data.Bookmarks + "}", back.Bookmarks);
            Assert.Equal((0.25, 2, 8000), (back.VAThreshold.Value, back.MicChannel, back.SampleRate));
            Assert.Equal(data.Wavfilename, back.Wavfilename);
            // FromJson sets Jsonfilename to the path it read, not to the "m1.json" given to the
            // constructor.
            Assert.Equal(file, back.Jsonfilename);
        }

        [Fact]
        public void TranscriptHasACuePerSpeechSpanUnlessTheRecogniserIsAway()
        {
            var work = CalendarTests.NewFolder();
            // 1 s of silence, 1 s of tone, 1.5 s of silence, 1 s of tone, then 0.5 s of silence.
            // That puts speech at 1–2 s and 3.5–4.5 s of a 5 s file, which are the expected cues
            // below.
            var wav = Wav(Path.Combine(work, "m1.wav.wav"), new WaveFormat(16000, 16, 2), 0.5, (0, 1), (440, 1), (0, 1.5), (440, 1), (0, 0.5));
            var srt = Path.Combine(CalendarTests.NewFolder(), "m1.wav.srt");
            var exe = Path.Combine(Repo.Root, "stubs", "whisper", "whisper.exe");

            // Transcribe returns false with true as its last flag, and also when the executable
            // path names no file. Neither case leaves an srt behind.
            Assert.False(TranscriptionPostProcessor.Transcribe(exe, wav, srt, work, "en", "base", true, MynaGlobal.Log));
            Assert.False(TranscriptionPostProcessor.Transcribe(Path.Combine(work, "whisper.exe"), wav, srt, work, "en", "base", false, MynaGlobal.Log));
            Assert.False(File.Exists(srt));

            Assert.True(TranscriptionPostProcessor.Transcribe(exe, wav, srt, work, "en", "base", false, MynaGlobal.Log));
            // Captures both SRT timestamps of each cue. The comma becomes a dot before an
            // invariant parse, so 00:00:03,500 reads as 3.5 s.
            var cues = Regex.Matches(File.ReadAllText(srt), @"(\d\d:\d\d:\d\d,\d\d\d) --> (\d\d:\d\d:\d\d,\d\d\d)")
                .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value }.Select(s => TimeSpan.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture).TotalSeconds).ToArray())
                .ToList();
            Assert.Equal(2, cues.Count);
            var expected = new[] { new[] { 1.0, 2.0 }, new[] { 3.5, 4.5 } };
            // Each cue edge must fall within 0.2 s of the speech edges.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    Assert.InRange(cues[i][j], expected[i][j] - 0.2, expected[i][j] + 0.2);
        }
    }
}
