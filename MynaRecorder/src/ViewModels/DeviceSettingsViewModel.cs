using System;
using System.Linq;

using NAudio.CoreAudioApi;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Input;
using NAudio.CoreAudioApi.Interfaces;

namespace MynaRecorder.ViewModels
{
	/// <summary>
	/// This class contains properties that the main View can data bind to.
	/// <para>
	/// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
	/// </para>
	/// <para>
	/// You can also use Blend to data bind with the tool's support.
	/// </para>
	/// <para>
	/// See http://www.galasoft.ch/mvvm
	/// </para>
	/// </summary>
	class DeviceSettingsViewModel : ViewModelBase, IView
	{
		public const string ViewName = "DeviceSettings";

		/// <summary>
		/// Bit flags, combined with OR in the mask DeviceStateChange returns; a result of 3 means
		/// both the microphone and the speaker went missing.
		/// </summary>
		public const byte MIC_ALERT = 0x01;
		public const byte SPEAKER_ALERT = 0x02;


		public ObservableCollection<string> MicrophoneDevices { get; set; }

		private MainWindowViewModel MainVM { get; set; }

		public ObservableCollection<string> SpeakerDevices { get; set; }

        /******************************************************************/

		/// <summary>
		/// ICommand property for return to home page command.
		/// </summary>
		public ICommand ReturnCommand { get; private set; }

        public ICommand ConfigureMicCommand { get; private set; }

		public DeviceSettingsView TheView { get; set; }

		/******************************************************************/

		/// <summary>
		/// Initializes a new instance of the DeviceSettingsViewModel class.
		/// </summary>

		public DeviceSettingsViewModel(MainWindowViewModel mainVM)
		{
			MainVM = mainVM;



			ReturnCommand = new RelayCommand(
				() =>
				{
					NavigateHome();
				}
				);

			ConfigureMicCommand = new RelayCommand(
				() =>
				{
					ConfigureMic();
				}
				);

			// The callback goes to the enumerator m_deviceEnum; it is unregistered on
			// ShuttingDownMessage, so registration lasts for the life of this view model.
			m_notificationClient = new NotificationClientImplementation();
			m_notifyClient = m_notificationClient;
			RegisterEndpointNotificationCallback(m_notifyClient);

			m_notificationClient.OnStateChange += NotificationClient_OnStateChange;


			Messenger.Default.Register<ShuttingDownMessage>(this,
				(message) => OnShuttingDown(message)
				);
		}

        private DateTime? LastStateChange { get; set; }

        public bool DeviceStateChangeAlertFlag { get; set; } = false;

        /// <summary>
        /// Devices raise bursts of state notifications. The first one sets the alert flag and the
        /// time, and so does the first one more than 1.5 seconds after that, which starts the next
        /// burst. Notifications within 1.5 seconds are ignored.
        /// </summary>
        private void NotificationClient_OnStateChange()
        {
            if (!LastStateChange.HasValue || (DateTime.Now - LastStateChange.Value).TotalSeconds > 1.5)
            {
                DeviceStateChangeAlertFlag = true;
                LastStateChange = DateTime.Now;
            }
        }

        /// <summary>
        /// Re-enumerates the devices and checks the stored names against them. A missing device
        /// clears the selection and sets its alert bit; 0 means both stored devices are still
        /// present.
        /// </summary>
        public int DeviceStateChange(MynaData.UserPrefs up)
        {
            int changeMask = 0;

            FindDevices();

            RaisePropertyChanged("MicrophoneDevices");
            RaisePropertyChanged("SpeakerDevices");

            if (!MicrophoneDevices.Contains(up.MicrophoneDeviceName))
            {
                // Setting null leaves the stored preference alone, because the setters skip null,
                // so the saved name is still there if the device comes back.
                SelectedMicDevice = null;
                changeMask |= MIC_ALERT;
            }
            else
            {
                SelectedMicDevice = up.MicrophoneDeviceName;
            }

            if (!SpeakerDevices.Contains(up.SpeakerDeviceName))
            {
                SelectedSpeakerDevice = null;
                changeMask |= SPEAKER_ALERT;
            }
            else
            {
                SelectedSpeakerDevice = up.SpeakerDeviceName;
            }
            return changeMask;
        }

        private void NavigateHome()
		{
			Messenger.Default.Send<NavigateMessage>(new NavigateMessage("HomePage"));
		}

		private void ConfigureMic()
		{
			Messenger.Default.Send<NavigateMessage>(new NavigateMessage("ConfigureMicrophone", this.SelectedMicDevice));
		}

		/// <summary>
		/// Fresh collections are built instead of clearing the old ones, so callers must raise the
		/// collection property changes for bindings to pick up the new lists.
		/// </summary>
		void FindDevices()
		{
			MicrophoneDevices = new ObservableCollection<string>();
			SpeakerDevices = new ObservableCollection<string>();

			using (MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator())
			{
				// Only active endpoints are listed; capture endpoints are microphones and render
				// endpoints are speakers. Entries are the device ToString values, which are matched
				// against the stored names. Each device is released once read.
				var Devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active);
				foreach (var device in Devices)
				{
					if (device.DataFlow == DataFlow.Capture)
						MicrophoneDevices.Add(device.ToString());
					else if (device.DataFlow == DataFlow.Render)
						SpeakerDevices.Add(device.ToString());
					device.Dispose();
				}
			}
		}


		public void Activated(object state)
		{
			FindDevices();

			RaisePropertyChanged("MicrophoneDevices");
			RaisePropertyChanged("SpeakerDevices");
			RaisePropertyChanged("SelectedMicDevice");
			RaisePropertyChanged("SelectedSpeakerDevice");
		}


        void OnShuttingDown(ShuttingDownMessage message)
        {
            UnRegisterEndpointNotificationCallback(m_notifyClient);
        }



		/// <summary>
		/// Registers a call back to receive notifications when a endpoint device is added or removed
		/// </summary>
		/// <param name="client">an object which implements the IMMNotificationClient interface</param>
		/// <returns>the result code of the registration</returns>
		public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
		{
			return m_deviceEnum.RegisterEndpointNotificationCallback(client);
		}


		/// <summary>
		/// UnRegisters the callback receiving notifications when a endpoint device is added or removed
		/// </summary>
		/// <param name="client">the object which registered to receive notifications</param>
		/// <returns>the result code of the unregistration</returns>
		public int UnRegisterEndpointNotificationCallback(IMMNotificationClient client)
		{
			return m_deviceEnum.UnregisterEndpointNotificationCallback(client);
		}

        public Visibility SelectedMicDeviceNotNull
        {
            get
            {
                return string.IsNullOrEmpty(SelectedMicDevice) ? Visibility.Hidden : Visibility.Visible;
            }
        }

		MMDeviceEnumerator m_deviceEnum = new MMDeviceEnumerator();
		string _selectedSpeakerDevice = "";
		string _selectedMicDevice = "";

		public string SelectedMicDevice
		{
			get
			{
				return _selectedMicDevice;
			}

			set
			{
				// Null never overwrites the saved preference, and an unchanged name is not written
				// back, but the bound value still takes the null.
				if (MainVM.UserPreferences.MicrophoneDeviceName != value && value != null)
				{
					MainVM.UserPreferences.MicrophoneDeviceName = value;
				}
				_selectedMicDevice = value;
				RaisePropertyChanged("SelectedMicDevice");
                RaisePropertyChanged("SelectedMicDeviceNotNull");
			}
		}

		public string SelectedSpeakerDevice
		{
			get
			{
				return _selectedSpeakerDevice;
			}

			set
			{
				if ( MainVM.UserPreferences.SpeakerDeviceName != value && value!=null)
				{
					MainVM.UserPreferences.SpeakerDeviceName = value;
				}
				_selectedSpeakerDevice = value;
				RaisePropertyChanged("SelectedSpeakerDevice");
			}
		}

		NotificationClientImplementation	m_notificationClient;
		IMMNotificationClient				m_notifyClient;

	}
}
