using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MynaRecorder.Core;
using System.Windows.Input;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Voice activation settings of one microphone, stored per device name in the user
    /// preferences; the view's player records and plays back through the same filter.
    /// </summary>
    class ConfigureMicrophoneViewModel : ViewModelBase, IView
    {
        public const string ViewName = "ConfigureMicrophone";

        private MainWindowViewModel MainVM { get; set; }

        public ConfigureMicrophoneView TheView { get; set; }

        public ICommand AutoConfigureCommand { get; private set; }

        public ICommand ReturnCommand { get; private set; }

        public string DeviceName { get; private set; }

        public ConfigureMicrophoneViewModel(MainWindowViewModel mainVM)
        {
            MainVM = mainVM;

            AutoConfigureCommand = new RelayCommand(
                () =>
                {
                    TheView.OnLeavingPage();
                    Messenger.Default.Send<NavigateMessage>(new NavigateMessage("VARAutoConfigure", DeviceName));
                }
                );

            ReturnCommand = new RelayCommand(
                () =>
                {
                    TheView.OnLeavingPage();
                    Messenger.Default.Send<NavigateMessage>(new NavigateMessage("DeviceSettings"));
                }
                );
        }

        /// <summary>
        /// A string is the device to configure. AFStats come back from the auto-configure page
        /// for the same device; only a positive threshold from sufficient data is stored, and it
        /// turns voice activation on.
        /// </summary>
        public void Activated(object state)
        {
            if (state is string)
            {
                DeviceName = (string)state;
            }
            else
            {
                AFStats stats = state as AFStats;
                if (stats != null && !stats.InsufficentData && stats.Threshold > 0 && HaveDevice)
                {
                    MainVM.UserPreferences.SetRecordingThreshold(DeviceName, stats.Threshold);
                    MainVM.UserPreferences.SetVAEnabled(DeviceName, true);
                }
            }

            RaisePropertyChanged("DeviceName");
            RaisePropertyChanged("VAEnabled");
            RaisePropertyChanged("RecordingThreshold");
            DelegateRecordProperties();
        }

        private bool HaveDevice => !string.IsNullOrEmpty(DeviceName);

        /// <summary>
        /// Null when there is no device, so the check box shows neither state.
        /// </summary>
        public bool? VAEnabled
        {
            get
            {
                if (!HaveDevice)
                {
                    return null;
                }
                return MainVM.UserPreferences.GetVAEnabled(DeviceName);
            }
            set
            {
                if (HaveDevice && value.HasValue)
                {
                    MainVM.UserPreferences.SetVAEnabled(DeviceName, value.Value);
                    RaisePropertyChanged("VAEnabled");
                    DelegateRecordProperties();
                }
            }
        }

        public double RecordingThreshold
        {
            get
            {
                if (!HaveDevice)
                {
                    return 0;
                }
                return MainVM.UserPreferences.GetRecordingThreshold(DeviceName);
            }
            set
            {
                if (HaveDevice)
                {
                    MainVM.UserPreferences.SetRecordingThreshold(DeviceName, value);
                    RaisePropertyChanged("RecordingThreshold");
                    DelegateRecordProperties();
                }
            }
        }

        private void DelegateRecordProperties()
        {
            RecordingProperties props = null;
            if (HaveDevice)
            {
                props = TestRecordingProperties(DeviceName, MainVM.UserPreferences.GetVAEnabled(DeviceName), MainVM.UserPreferences.GetRecordingThreshold(DeviceName));
            }
            TheView.OnActivate(props);
        }

        /// <summary>
        /// Ten seconds into memory at 16 kHz, through voice activation when it is active; the
        /// level drops to 90 then, as in AudioManager. Null when there is no device.
        /// </summary>
        internal static RecordingProperties TestRecordingProperties(string deviceName, bool vaEnabled, double threshold)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return null;
            }

            RecordingProperties props = new RecordingProperties(true)
            {
                Filters = (uint)FilterType.MemoryBuffer,
                DeviceName = deviceName,
                SampleRate = AudioConstants.SAMPLE_RATE_16KHZ,
                RecordingThreshold = threshold,
                VAEnabled = vaEnabled,
                MicLevel = AudioConstants.DEFAULT_MIC_LEVEL,
                MaxRecordingTime = 10
            };

            if (props.VARIsActive)
            {
                props.Filters |= (uint)FilterType.VoiceActivation;
                props.MicLevel = AudioConstants.DEFAULT_MIC_LEVEL_FOR_VOICE_ACTIVATION;
            }
            return props;
        }
    }
}
