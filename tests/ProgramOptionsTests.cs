using System.Linq;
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
    }
}
