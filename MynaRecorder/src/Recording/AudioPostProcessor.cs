using MynaRecorder.Core;
using MynaRecorder.ffmpeg;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// Mixes the raw mic and speaker files into the stereo .wav kept with the recording, then
    /// encodes an .mp3 of it with ffmpeg.
    /// </summary>
    class AudioPostProcessor
    {
        RecordingManager _rm;

        public AudioPostProcessor(RecordingManager rm)
        {
            _rm = rm;
        }

        public void PostProcess()
        {
            var am = _rm.AudioMgr;
            int sampleRate = _rm.Downsample8K ? AudioConstants.SAMPLE_RATE_8KHZ : AudioConstants.SAMPLE_RATE_16KHZ;
            _rm.log.Debug($"AudioPostProcessor.PostProcess SampleRate={sampleRate} MicChannel={am.MicChannel}");

            // Mixed straight into MixOutputFileWav rather than into TempMixOutputFileWav and copied:
            // the mix is one pass and FileReady is raised only after the file is closed, so the copy
            // would only write the same file twice.
            try
            {
                Mix(am.MicRecordingFile, am.SpeakerRecordingFile, am.MixOutputFileWav, am.MicChannel, sampleRate);
            }
            catch (Exception ex)
            {
                _rm.log.Error("AudioPostProcessor.PostProcess - mixdown failed: " + ex.Message);
                return;
            }
            _rm.FileReady(ProductionItem.Type.WavFile);

            Ffmpeg.EXEPATH = _rm.FFMPEG;
            Ffmpeg.EncodeMp3(am.MixOutputFileWav, am.MixOutputFileMp3, _rm.MixMp3Mono);
            if (File.Exists(am.MixOutputFileMp3))
                _rm.FileReady(ProductionItem.Type.Mp3File);
            else
                _rm.log.Error("AudioPostProcessor.PostProcess - ffmpeg made no mp3 " + am.MixOutputFileMp3);
        }

        /// <summary>
        /// Writes a stereo 16-bit wav at sampleRate with the mic on micChannel (1 = left) and the
        /// speakers, folded to mono, on the other. The shorter input is padded with silence.
        /// </summary>
        internal static void Mix(string micFile, string speakerFile, string outFile, int micChannel, int sampleRate)
        {
            using (var mic = new WaveFileReader(micFile))
            using (var speakers = new WaveFileReader(speakerFile))
            {
                var m = ToMono(mic, sampleRate);
                var s = ToMono(speakers, sampleRate);
                // Inputs fill the output channels in order; the multiplexer reads until the longer
                // input ends and writes zeros for the one that has run out.
                var inputs = micChannel == 1 ? new[] { m, s } : new[] { s, m };
                WaveFileWriter.CreateWaveFile16(outFile, new MultiplexingSampleProvider(inputs, 2));
            }
        }

        /// <summary>
        /// The samples of one file with its channels averaged into one, at sampleRate.
        /// </summary>
        static ISampleProvider ToMono(WaveFileReader reader, int sampleRate)
        {
            var sp = PlainFormat(reader).ToSampleProvider();
            if (sp.WaveFormat.Channels > 1)
                sp = new DownmixSampleProvider(sp);
            if (sp.WaveFormat.SampleRate != sampleRate)
                sp = new WdlResamplingSampleProvider(sp, sampleRate);
            return sp;
        }

        /// <summary>
        /// The loopback device writes the extensible format, which NAudio's sample converters
        /// refuse, so its data is read under the plain PCM or IEEE float format it names.
        /// </summary>
        static IWaveProvider PlainFormat(WaveFileReader reader)
        {
            var wf = reader.WaveFormat;
            if (wf.Encoding != WaveFormatEncoding.Extensible)
                return reader;
            // The sub-format GUID starts at byte 6 of the extra data; its first two bytes are the
            // format tag.
            var tag = BitConverter.ToUInt16(((WaveFormatExtraData)wf).ExtraData, 6);
            var plain = tag == (ushort)WaveFormatEncoding.IeeeFloat
                ? WaveFormat.CreateIeeeFloatWaveFormat(wf.SampleRate, wf.Channels)
                : new WaveFormat(wf.SampleRate, wf.BitsPerSample, wf.Channels);
            return new RawSourceWaveStream(reader, plain);
        }

        /// <summary>
        /// Averages the channels of each frame into one sample.
        /// </summary>
        class DownmixSampleProvider : ISampleProvider
        {
            readonly ISampleProvider _source;
            float[] _frames = new float[0];

            public DownmixSampleProvider(ISampleProvider source)
            {
                _source = source;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            }

            public WaveFormat WaveFormat { get; private set; }

            public int Read(float[] buffer, int offset, int count)
            {
                int channels = _source.WaveFormat.Channels;
                if (_frames.Length < count * channels)
                    _frames = new float[count * channels];
                int read = _source.Read(_frames, 0, count * channels) / channels;
                for (int i = 0; i < read; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += _frames[i * channels + c];
                    buffer[offset + i] = sum / channels;
                }
                return read;
            }
        }
    }
}
