using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MynaRecorder.Core;
using MynaRecorder.ViewModels;
using Xunit;

namespace MynaRecorder.Tests
{
    public class ProgramOptionsTests
    {
        /// <summary>
        /// The option lists come from the resources, and the language scripts from var-scripts.xml
        /// beside the program.
        /// </summary>
        [Fact]
        public void OptionListsComeFromTheResourcesAndEveryLanguageHasAScript()
        {
            var languages = Language.AllLanguages();
            Assert.Equal(new[] { "en", "fr", "de", "es", "it", "nl", "pt" }, languages.Keys);
            Assert.Equal("English", languages["en"].DisplayName);
            Assert.Contains(Properties.Resources.DefaultLanguage, languages.Keys);
            Assert.All(languages.Values, l => Assert.False(string.IsNullOrWhiteSpace(l.VAScript)));
            Assert.Null(Language.Lookup("xx"));

            var models = TranscriptionModel.AllTranscriptionModels();
            Assert.Equal(new[] { "tiny", "base", "small", "medium" }, models.Keys);
            Assert.Equal("Base", models["base"].DisplayName);
            Assert.Contains(Properties.Resources.DefaultTranscriptionModel, models.Keys);
            Assert.Null(TranscriptionModel.Lookup("xx"));

            var startTimes = TranscriptionStartTime.AllTranscriptionStartTimes();
            Assert.Contains("after-recording", startTimes.Keys);
            Assert.Equal("After recording", startTimes["after-recording"].ToString());
            Assert.Contains(Properties.Resources.DefaultTranscriptionStartTime, startTimes.Keys);
            Assert.Null(TranscriptionStartTime.Lookup("xx"));
        }

        /// <summary>
        /// The microphone page records into memory, through voice activation only when it is on
        /// with a positive threshold, at the lower level AudioManager uses then.
        /// </summary>
        [Fact]
        public void MicrophoneTestPropertiesFollowVoiceActivation()
        {
            Assert.Null(ConfigureMicrophoneViewModel.TestRecordingProperties("", true, 0.1));

            var plain = ConfigureMicrophoneViewModel.TestRecordingProperties("Mic", true, 0);
            Assert.Equal((uint)FilterType.MemoryBuffer, plain.Filters);
            Assert.Equal(100, plain.MicLevel);
            Assert.Equal(16000, plain.SampleRate);
            Assert.NotNull(plain.Controller);

            var va = ConfigureMicrophoneViewModel.TestRecordingProperties("Mic", true, 0.1);
            Assert.Equal((uint)(FilterType.MemoryBuffer | FilterType.VoiceActivation), va.Filters);
            Assert.Equal(90, va.MicLevel);
            Assert.Equal("Mic", va.DeviceName);

            Assert.Equal(100, ConfigureMicrophoneViewModel.TestRecordingProperties("Mic", false, 0.1).MicLevel);
        }

        /// <summary>
        /// A device notification alerts the home page unless it is part of the burst just seen.
        /// The view model is made without its constructor, which opens the Windows device list.
        /// </summary>
        [Fact]
        public void DeviceNotificationsAlertOncePerBurst()
        {
            var devices = (DeviceSettingsViewModel)RuntimeHelpers.GetUninitializedObject(typeof(DeviceSettingsViewModel));
            var notify = typeof(DeviceSettingsViewModel).GetMethod("NotificationClient_OnStateChange", BindingFlags.NonPublic | BindingFlags.Instance);
            var last = typeof(DeviceSettingsViewModel).GetProperty("LastStateChange", BindingFlags.NonPublic | BindingFlags.Instance);

            notify.Invoke(devices, null);
            Assert.True(devices.DeviceStateChangeAlertFlag);
            devices.DeviceStateChangeAlertFlag = false;
            notify.Invoke(devices, null);
            Assert.False(devices.DeviceStateChangeAlertFlag);

            last.SetValue(devices, DateTime.Now.AddSeconds(-2));
            notify.Invoke(devices, null);
            Assert.True(devices.DeviceStateChangeAlertFlag);
        }
    }
}
