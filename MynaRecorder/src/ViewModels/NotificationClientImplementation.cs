/*
 * Receives Core Audio device notifications through NAudio's IMMNotificationClient and turns each
 * of its five callbacks into one OnStateChange event without arguments. The callbacks cover a
 * default device change, a device added, a device removed, a state change and a property change,
 * so a listener learns that something changed, not what.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Windows;
using System.Windows.Threading;

namespace MynaRecorder.ViewModels {
    class NotificationClientImplementation : IMMNotificationClient {
        public event StateChange OnStateChange;

        public void OnDefaultDeviceChanged(DataFlow dataFlow, Role deviceRole, string defaultDeviceId) {
            // Invoke runs without a null check, so a handler must be attached before notifications
            // arrive.
            OnStateChange.Invoke();
        }

        public void OnDeviceAdded(string deviceId) {
            OnStateChange.Invoke();
        }

        public void OnDeviceRemoved(string deviceId) {
            OnStateChange.Invoke();
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) {
            OnStateChange.Invoke();
        }

        public NotificationClientImplementation() {
            // Major version 6 is Windows Vista, and construction throws on anything earlier.
            if(Environment.OSVersion.Version.Major < 6)
                throw new NotSupportedException("This functionality is only supported on Windows Vista or newer.");
        }

        public void OnPropertyValueChanged(string deviceId, PropertyKey propertyKey) {
            OnStateChange.Invoke();
        }
    }
}
