/*
 * Records a session's audio as two raw WAV files in the working folder: one from the microphone,
 * and one from a WASAPI loopback capture of a speaker device. StartRecording sets up the speaker
 * first, because the EchoDriftHandler needs both the speaker and mic formats. Speaker buffers pass
 * through SourceSpeakers_DataAvailable to the writer and then to the handler, and the recording
 * manager reports mic byte counts through OnMicDataRecorded. EndRecording stops both sources and
 * clears them. Each source signals its own event once it has stopped, and WaitComplete blocks
 * until both signals arrive.
 */
using log4net;
using MynaRecorder.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MynaRecorder.Recording
{
    class AudioManager
    {
        RecordingManager _rm;
        public bool MixMicrophoneLeft { get ; private set; } = true;
        public Microphone Mic { get; private set; }
        public RecordingProperties MicProps { get; private set; }

        const string SPEAKER_RECORDING_FILE = "raw.speaker.wav";

        const string MIC_RECORDING_FILE = "raw.mic.wav";

        WasapiLoopbackCapture m_waveSourceSpeakers = null;

        WaveFileWriter m_spkrsWriter;
        EchoDriftHandler EDHandler;
        WaveFormat SpeakerWaveFormat;
        public bool Recording { get; private set; }
        public ManualResetEvent SpeakerRecordingStopped = new ManualResetEvent(false);

        ManualResetEvent MicRecordingStopped = new ManualResetEvent(false);
        Object m_lock = new Object();

        WaveOutEvent m_silenceWaveOut = new WaveOutEvent();
        /// <summary>
        /// Channel 1 when the mic is mixed to the left, otherwise 2.
        /// </summary>
        public int MicChannel { get { if (MixMicrophoneLeft) return 1; return 2; } }
        string GeneratedExtension = "";
        public AudioManager(RecordingManager rm, bool mixMicrophoneLeft, string generated_extension)
        {
            _rm = rm;
            MixMicrophoneLeft = mixMicrophoneLeft;
            Recording = false;
            GeneratedExtension = generated_extension;
        }

        private void Init_Microphone(string deviceName, bool vaEnabled, double recThreshold)
        {
            // The mic is always saved to MicRecordingFile at 16 kHz; the recording manager is set
            // as its controller.
            RecordingProperties p = new RecordingProperties(false) { Filters = (uint)FilterType.SaveToFile, DeviceName = deviceName, RecordingThreshold = recThreshold, VAEnabled = vaEnabled,
                MicLevel = AudioConstants.DEFAULT_MIC_LEVEL, SampleRate = AudioConstants.SAMPLE_RATE_16KHZ, Filename = MicRecordingFile };


            // Voice activation with a positive threshold lowers the mic level and adds the voice
            // activation stage ahead of the file writer.
            if (vaEnabled && recThreshold > 0)
            {
                p.MicLevel = AudioConstants.DEFAULT_MIC_LEVEL_FOR_VOICE_ACTIVATION;
                p.Filters |= (uint)FilterType.VoiceActivation;
            }

            p.Controller = _rm;
            _rm.log.Info(p.ToString());

            Mic = Microphone.Factory(p);

            MicProps = p;
        }

        /// <summary>
        /// Searches only active render endpoints. An empty or null name takes the first one, or
        /// null if there are none. Any other name must equal the device's ToString() exactly, and
        /// null is returned when nothing matches.
        /// </summary>
        MMDevice GetSpeakerDeviceFromName(string deviceName)
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);


            if (string.IsNullOrEmpty(deviceName))
                return devices.FirstOrDefault();

            foreach(var d in devices)
            {
                if (d.ToString() == deviceName)
                    return d;
            }

            return null;
        }

        private void Init_Speaker(string deviceName)
        {
            _rm.log.Debug("Init Speaker:" + deviceName);
            var deviceInfo = GetSpeakerDeviceFromName(deviceName);
            if (deviceInfo == null)
                throw new InvalidDataException("Invalid Speaker Device Name:" + deviceName);

            m_waveSourceSpeakers = new WasapiLoopbackCapture(deviceInfo);
            // The loopback capture takes the device's own format, so the speaker file and
            // EchoDriftHandler use that rate and channel layout, not the mic's 16 kHz.
            SpeakerWaveFormat = m_waveSourceSpeakers.WaveFormat;


            _rm.log.Debug($"WasapiLoopbackCapture sample rate is {SpeakerWaveFormat.SampleRate } for device {deviceName}");
        

            m_spkrsWriter = new WaveFileWriter(SpeakerRecordingFile, SpeakerWaveFormat);

            m_waveSourceSpeakers.DataAvailable += SourceSpeakers_DataAvailable;
            // Disposes the writer when capture stops so the wave header is finalised; the writer
            // is null afterwards. The capture is the sender, since EndRecording has already
            // cleared the field by then.
            m_waveSourceSpeakers.RecordingStopped += (s, a) =>
            {
                m_spkrsWriter.Dispose();
                m_spkrsWriter = null;
                if (s != null)
                    ((WasapiLoopbackCapture)s).Dispose();
            };
        }

        private void SourceSpeakers_DataAvailable(object sender, WaveInEventArgs a)
        {
            // While paused, speaker buffers are dropped entirely: they are neither written nor
            // passed to EDHandler.
            if (_rm.IsPaused)
                return;


            // With the speaker turned off, the buffer is zeroed rather than dropped, so the file
            // keeps its length and timing but holds silence.
            if (!_rm.SpeakerOn)
                Array.Clear(a.Buffer, 0, a.BytesRecorded);

            m_spkrsWriter.Write(a.Buffer, 0, a.BytesRecorded);
            // The handler runs after the write and gets the same writer, so anything it adds lands
            // after this buffer.
            EDHandler.SourceSpeakers_DataAvailable(m_spkrsWriter, a);
        }

        public string MicRecordingFile { get { return Path.Combine(_rm.WorkingPath, MIC_RECORDING_FILE); } }
        public string SpeakerRecordingFile { get { return Path.Combine(_rm.WorkingPath, SPEAKER_RECORDING_FILE); } }

        /// <summary>
        /// With BaseFilename "a" and GeneratedExtension "x", this gives "a.x.wav" in the user data
        /// folder; the Temp variants use the same name in the working folder.
        /// </summary>
        public string MixOutputFileWav { get { return Path.Combine(_rm.UserDataPath, _rm.BaseFilename + "." + GeneratedExtension + ".wav"); } }
        public string MixOutputFileMp3 { get { return Path.Combine(_rm.UserDataPath, _rm.BaseFilename + "." + GeneratedExtension + ".mp3"); } }

        public string TempMixOutputFileWav { get { return Path.Combine(_rm.WorkingPath, _rm.BaseFilename + "." + GeneratedExtension + ".wav"); } }
        public string TempMixOutputFileMp3 { get { return Path.Combine(_rm.WorkingPath, _rm.BaseFilename + "." + GeneratedExtension + ".mp3"); } }

        public void StartRecording(string micDeviceName, double recThreshold, bool vaenabled, string spkrDeviceName)
        {
            _rm.log.Debug(string.Format( "AudioManager.StartAudioRecording (mic={0} spkr={1} recThr={2} usingVA={3})", micDeviceName, spkrDeviceName, recThreshold, vaenabled));

            // Speaker before mic: EDHandler below needs SpeakerWaveFormat from Init_Speaker and
            // MicWaveFormat from the Microphone built by Init_Microphone.
            Init_Speaker(spkrDeviceName);
            Init_Microphone(micDeviceName, vaenabled, recThreshold);
            EDHandler = new EchoDriftHandler(SpeakerWaveFormat, Mic.MicWaveFormat);

            // Plays continuous silence in the loopback format while recording, keeping audio
            // output active so that loopback capture has something to deliver while nothing else
            // is playing.
            m_silenceWaveOut.Init(new SilenceWaveProvider(m_waveSourceSpeakers.WaveFormat));
            m_silenceWaveOut.Play();

            // Set before either source starts, so callbacks from the sources already see Recording
            // as true.
            Recording = true;
            Mic.Start();
            m_waveSourceSpeakers.StartRecording();
            LogEvent(RecordingEvent.EventType.Start, DateTime.Now);
        }

        public void EndRecording(bool abort = false)
        {
            _rm.log.Debug(string.Format( "AudioManager.EndRecording (abort={0})",abort));

            // On abort, the Abort event is logged ahead of the End event below.
            if (abort)
                LogEvent(RecordingEvent.EventType.Abort, DateTime.Now);
            m_silenceWaveOut.Stop();
            m_silenceWaveOut.Dispose();

            // Added after the handler from Init_Speaker, so it runs second: the speaker file is
            // already closed when SpeakerRecordingStopped is set.
            m_waveSourceSpeakers.RecordingStopped += (s, e) =>
            {
                SpeakerRecordingStopped.Set();
            };

            // Both stops only request the stop; completion comes later through
            // OnNotifyRecordingStopped and the capture's RecordingStopped handlers.
            Mic.Stop(OnNotifyRecordingStopped);
            m_waveSourceSpeakers.StopRecording();
            Recording = false;

            LogEvent(RecordingEvent.EventType.End, DateTime.Now);
            // Both sources are cleared here, so EndRecording needs a fresh StartRecording before
            // it can run again.
            Mic = null;
            this.m_waveSourceSpeakers = null;
        }

        private void OnNotifyRecordingStopped(Microphone m)
        {
            MicRecordingStopped.Set();
        }

        public void OnMicDataRecorded(int numBytes)
        {
            // Mic data that arrives before StartRecording has created EDHandler is ignored.
            if (EDHandler != null) EDHandler.OnMicDataRecorded(numBytes);
        }

        /// <summary>
        /// Blocks the caller until both sources report that they stopped, then logs the handler's
        /// byte totals. EndRecording must come first, or this never returns.
        /// </summary>
        public void WaitComplete()
        {
            SpeakerRecordingStopped.WaitOne();
            MicRecordingStopped.WaitOne();
            _rm.log.Debug($"Total SPEAKER BYTES RECORDED (Abs.)={EDHandler.SpeakerTotalBytes})");
            _rm.log.Debug($"Total MIC BYTES RECORDED (Adj.)={EDHandler.MicTotalBytesAdjusted})");
            _rm.log.Debug($"Delta={EDHandler.MicTotalBytesAdjusted - EDHandler.SpeakerTotalBytes})");
            _rm.log.Debug($"Total FILLER bytes inserted = {EDHandler.TotalFillerBytesInserted})");
        }


        private void LogEvent(RecordingEvent.EventType et, DateTime? dt = null, string auxfile = null)
        {
            // Audio events always carry clip number -1.
            _rm.LogEvent(RecordingEvent.MediaSource.Audio, et, dt, -1, auxfile);
        }
    }
}
