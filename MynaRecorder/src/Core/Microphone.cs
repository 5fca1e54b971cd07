/*
 * Wraps one NAudio WaveIn capture device and sends its audio through a chain of filters chosen by
 * flag bits. The constructor resolves the device name to a WaveIn index, creates the WaveIn with a
 * mono format at the requested rate, builds the chain and subscribes to DataAvailable and
 * RecordingStopped. After Start, every captured buffer goes to the head of the chain together with
 * the recording controller. Stop asks the device to stop, and the RecordingStopped handler then
 * finalises the chain, disposes the device and raises OnStopped.
 */
using log4net;
using NAudio.CoreAudioApi;
using NAudio.Mixer;
using NAudio.Wave;
using System;


namespace MynaRecorder.Core
{
    internal class Microphone
    {
        public delegate void MicEvent(Microphone m);
        public event MicEvent OnStopped;
        ILog log;
        private WaveIn m_waveSourceMic;
        public uint MicMode { get; private set; }
        public bool Active { get; private set; }
        public string DeviceName { get; private set; }
        public int DeviceNumber { get; private set; }
        public string RecordingFile { get; private set; }
        public int SampleRate { get; private set; }
        public double RecordingThreshold { get; private set; }
        private double _micLevel;
        private UnsignedMixerControl VolumeControl;
        /// <summary>
        /// The constructor ORs these into MicMode whatever flags the caller passes, so Pause, Mute
        /// and SampleAggregator are always set.
        /// </summary>
        private uint StandardFilters { get { return (uint)(FilterType.SampleAggregator | FilterType.Pause | FilterType.Mute); } }

        private IRecordingController m_rc;

        public static Microphone Factory(RecordingProperties props)
        {
            if (props == null)
            {
                throw new ArgumentNullException("Microphone.Factory");
            }
            // A missing RecordingThreshold becomes 0, and a threshold of 0 keeps SetUpFilterChain
            // from adding the voice activation filter.
            return new Microphone(props.Filters, props.DeviceName, props.SampleRate, props.MicLevel, props.RecordingThreshold.HasValue ? props.RecordingThreshold.Value : 0, props.VAEnabled, props.Filename, props.Controller);
        }

        public WaveFormat MicWaveFormat
        {
            get
            {
                return new WaveFormat(SampleRate, Channels);
            }
        }

        public int Channels { get; private set; } = 1;

        private Microphone(uint userflags, string deviceName, int sampleRate, double micLvl,  double recordingThreshold, bool vaEnabled, string filename, IRecordingController rc)
        {
            log = LogManager.GetLogger("FileAppender");
            this.MicMode = StandardFilters | userflags;
            m_rc = rc;
            DeviceName = deviceName;
            SampleRate = sampleRate;
            RecordingFile = filename;
            // The device is resolved before the WaveIn is created. A result of -1 means no capture
            // device matched, and construction stops with an exception.
            DeviceNumber = GetMicDeviceNumber(deviceName);
            if (DeviceNumber < 0)
            {

                throw new System.IO.InvalidDataException("Invalid Microphone Device Name:" + deviceName);
            }

            m_waveSourceMic = new WaveIn
            {
                WaveFormat = this.MicWaveFormat
            };

            m_waveSourceMic.DeviceNumber = DeviceNumber;

            RecordingThreshold = recordingThreshold;
            // This has to run after the WaveIn gets its format, because the chain reads
            // BitsPerSample from it. The save-to-file branch also creates its WaveFileWriter here,
            // during construction and not at Start.
            SetUpFilterChain();
            m_waveSourceMic.DataAvailable += WaveSourceDataAvailable;
            m_waveSourceMic.RecordingStopped += WaveSourceRecordingStopped;

            TryGetVolumeControl();
            // When TryGetVolumeControl finds a control, it first pushes the default level of 0;
            // this assignment then applies the requested level.
            this.MicrophoneLevel = micLvl;
        }

        public int BitsPerSample { get { return m_waveSourceMic.WaveFormat.BitsPerSample; } }

        public bool HasFilter(FilterType flag)
        {
            return (this.MicMode & (uint)flag) != 0;
        }

        void SetUpFilterChain()
        {
            //  All recordings and transcriptions chains must start with a PauseFilter
            _filterChain = new PauseFilter();

            // Any BufferedIVolatileFilter that can restart itself after stopping must start with a mute filter
            _filterChain.Last().Chain(new MuteFilter());


            // Each filter is appended to the current tail of the chain. The order is therefore
            // Pause, Mute, then the aggregator, voice activation, file writer and memory buffer,
            // for whichever of those flags are set.
            if (HasFilter(FilterType.SampleAggregator))
            {
                _filterChain.Last().Chain(new SampleAggregateFilter(this.SampleRate));
            }

            if (HasFilter(FilterType.VoiceActivation) && RecordingThreshold > 0)
            {
                _filterChain.Last().Chain(new VoiceActivationFilter(RecordingThreshold, SampleRate, BitsPerSample, Channels));

            }

            if (HasFilter(FilterType.SaveToFile))
            {
                if (string.IsNullOrEmpty(RecordingFile))
                {
                    throw new ArgumentException("Filename cannot be null for Mode.RecordToFile");
                }

                _filterChain.Last().Chain(new MicWriteFilter(new WaveFileWriter(RecordingFile, m_waveSourceMic.WaveFormat)));

            }

            if (HasFilter(FilterType.MemoryBuffer))
            {

                _filterChain.Last().Chain(new AudioByteBufferFilter(SampleRate,BitsPerSample,Channels));
            }
        }

        public SampleAggregator SampleAggregator
        {
            get
            {
                SampleAggregateFilter saf = null;
                if (HasFilter(FilterType.SampleAggregator))
                {
                    saf = FindFilter(FilterType.SampleAggregator) as SampleAggregateFilter;
                }
                // This is null when the chain holds no SampleAggregateFilter.
                return saf?.SampleAggregator;
            }
        }

        public IFilter FindFilter(FilterType t)
        {
            return _filterChain.FindFilter(t);
        }

        private IFilter _filterChain;

        private void WaveSourceDataAvailable(object sender, WaveInEventArgs e)
        {
            // Every captured buffer enters at the head of the chain, the PauseFilter, along with
            // its byte count and the recording controller.
            _filterChain.DataAvailable(e.Buffer, e.BytesRecorded, m_rc);
        }


        public void Start()
        {
            m_waveSourceMic.StartRecording();
            this.Active = true;
        }
        /// <summary>
        /// Stop only asks WaveIn to stop; the callback runs later, when WaveIn raises
        /// RecordingStopped. Callbacks added here stay subscribed, so every later stop calls them
        /// as well.
        /// </summary>
        public void Stop(MicEvent stopCallback = null)
        {
            if (stopCallback != null)
            {
                OnStopped += stopCallback;
            }
            m_waveSourceMic?.StopRecording();
        }

        /// <summary>
        /// The chain is finalised before the device is released and Active is cleared, so OnStopped
        /// listeners run only after that. Because the WaveIn is then disposed and set to null, one
        /// instance covers a single capture session.
        /// </summary>
        private void WaveSourceRecordingStopped(object sender, StoppedEventArgs e)
        {
            this._filterChain.Finalise();

            m_waveSourceMic?.Dispose();
            m_waveSourceMic = null;
            this.Active = false;
            this.OnStopped?.Invoke(this);

        }

        /// <summary>
        /// Maps a device name to a WaveIn index. An empty name picks device 0. Otherwise each
        /// WaveIn product name is tried as a prefix of the requested name. If none matches, the
        /// requested name is compared with the string form of each active capture endpoint, and the
        /// position of the matching endpoint is returned. The method returns -1 when nothing
        /// matches.
        /// </summary>
        private int GetMicDeviceNumber(string deviceName)
        {
            // default to windosws default system device
            if (string.IsNullOrEmpty(deviceName))
            {
                return 0;
            }
            // get mic input device names  with wavein/GetCapabilities, which  appear to be truncated
            var enumerator = new MMDeviceEnumerator();
            var wasapis = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            int waveInDevices = WaveIn.DeviceCount;
            for (int waveInDevice = 0; waveInDevice < waveInDevices; waveInDevice++)
            {
                WaveInCapabilities deviceInfo = WaveIn.GetCapabilities(waveInDevice);
                log.Info(string.Format("Mic Device #{0}: {1}, {2} channels",
                    waveInDevice, deviceInfo.ProductName, deviceInfo.Channels));

                // This is a prefix test: a requested name "Microphone (USB Audio Device)" matches
                // a WaveIn product name "Microphone (USB Audio".
                if (deviceName.StartsWith(deviceInfo.ProductName))
                {
                    log.Info(string.Format("REQUESTED DEVICE {0} has device Id {1}", deviceName, waveInDevice));
                    return waveInDevice;
                }
            }
            // Not found, try getting more complete device names from MMDeviceEnumerator
            int i = 0;
            foreach (var wasapi in wasapis)
            {
                if (wasapi.ToString() == deviceName)
                {
                    return i;
                }
                i++;
            }

            return -1;
        }


        public double MicrophoneLevel
        {
            get { return _micLevel; }
            set
            {
                _micLevel = value;

                // The level is always stored, but it reaches the hardware only once a mixer volume
                // control has been found.
                if (VolumeControl != null)
                {
                    VolumeControl.Percent = _micLevel;
                }

            }
        }

        private void TryGetVolumeControl()
        {

            int deviceNumber = m_waveSourceMic.DeviceNumber;

            // On major version 6 and above, the first Volume control on the WaveIn's own mixer
            // line is used. Older systems walk the device mixer to reach the microphone source
            // under the wave-in destination. A control that is not an UnsignedMixerControl leaves
            // VolumeControl null.
            if (Environment.OSVersion.Version.Major >= 6) // Vista and over
            {


                foreach (var c in m_waveSourceMic.GetMixerLine().Controls)
                {

                    if (c.ControlType == MixerControlType.Volume)
                    {
                        VolumeControl = c as UnsignedMixerControl;
                        MicrophoneLevel = _micLevel;
                        return;
                    }
                }
            }
            else
            {
                var mixer = new Mixer(deviceNumber);
                foreach (var dest in mixer.Destinations)
                {
                    if (dest.ComponentType == MixerLineComponentType.DestinationWaveIn)
                    {
                        foreach (var source in dest.Sources)
                        {
                            if (source.ComponentType == MixerLineComponentType.SourceMicrophone)
                            {
                                foreach (var control in source.Controls)
                                {
                                    if (control.ControlType == MixerControlType.Volume)
                                    {
                                        VolumeControl = control as UnsignedMixerControl;
                                        MicrophoneLevel = _micLevel;
                                        break;
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
    }
}
