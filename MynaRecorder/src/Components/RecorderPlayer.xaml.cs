using MynaRecorder.Core;
using NAudio.Wave;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MynaRecorder.Components
{
    /// <summary>
    /// Records a short sample from the microphone into memory and plays it back, so the user can
    /// hear what the filter chain of the given properties lets through.
    /// </summary>
    public partial class RecorderPlayer : UserControl
    {
        public delegate void RecordedEvent(AudioByteStream bs);

        /// <summary>
        /// Raised on the UI thread when a recording ends by its time limit or by Stop, not by
        /// ForceStop.
        /// </summary>
        public event RecordedEvent OnRecordingComplete;

        private RecordingProperties _props;
        private Microphone _mic;
        private AudioByteStream _recording;
        private WaveOut _waveOut;
        private DispatcherTimer _timer;

        public RecorderPlayer()
        {
            InitializeComponent();
            UpdateControls();
        }

        /// <summary>
        /// Stops whatever runs and drops the last recording; null props leave nothing to record.
        /// </summary>
        public void Init(RecordingProperties props)
        {
            ForceStop();
            _props = props;
            _recording = null;
            UpdateControls();
        }

        /// <summary>
        /// Stops recording and playback; a recording cut short here is dropped.
        /// </summary>
        public void ForceStop()
        {
            StopRecording(false);
            StopPlayback();
            UpdateControls();
        }

        private void BtnRecord_Click(object sender, RoutedEventArgs e)
        {
            StartRecording();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            StopRecording(true);
            StopPlayback();
            UpdateControls();
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            StopPlayback();
            // CombinedByteStream is null for an empty recording, which playback cannot take.
            if (_recording != null && _recording.TotalBytes > 0)
            {
                _waveOut = new WaveOut();
                _recording.Play(_waveOut);
            }
        }

        private void StartRecording()
        {
            if (_props == null || _mic != null)
            {
                return;
            }
            StopPlayback();
            _recording = null;

            try
            {
                _mic = Microphone.Factory(_props);
                _mic.Start();
            }
            catch (Exception ex)
            {
                _mic = null;
                MessageBox.Show(ex.Message);
                UpdateControls();
                return;
            }

            if (_props.MaxRecordingTime > 0)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_props.MaxRecordingTime) };
                _timer.Tick += (s, a) => StopRecording(true);
                _timer.Start();
            }
            UpdateControls();
        }

        /// <summary>
        /// The microphone stops on its own thread; the stream is taken back on the UI thread.
        /// </summary>
        private void StopRecording(bool keep)
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }

            Microphone mic = _mic;
            if (mic == null)
            {
                return;
            }
            _mic = null;
            mic.Stop(m => Dispatcher.BeginInvoke(new Action(() => OnMicStopped(m, keep))));
            UpdateControls();
        }

        private void OnMicStopped(Microphone m, bool keep)
        {
            if (!keep)
            {
                return;
            }
            AudioByteBufferFilter buffer = m.FindFilter(FilterType.MemoryBuffer) as AudioByteBufferFilter;
            _recording = buffer?.ByteSteam;
            UpdateControls();
            if (_recording != null)
            {
                OnRecordingComplete?.Invoke(_recording);
            }
        }

        private void StopPlayback()
        {
            if (_waveOut != null)
            {
                _waveOut.Stop();
                _waveOut.Dispose();
                _waveOut = null;
            }
        }

        private void UpdateControls()
        {
            BtnRecord.IsEnabled = _props != null && _mic == null;
            BtnStop.IsEnabled = _props != null;
            BtnPlay.IsEnabled = _mic == null && _recording != null;
            TxtStatus.Text = _mic != null ? "Recording..." : "";
        }
    }
}
