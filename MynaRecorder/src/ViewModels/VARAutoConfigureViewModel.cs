/*
 * Runs the voice-activation auto-configure page. On activation it takes the device name passed as
 * state, clears earlier stats and gives the view a fixed 16 kHz memory-buffered recording setup.
 * AnalyseRecording, called with the recorded stream, computes AFStats with a VoiceActivationMeter,
 * and a positive threshold sends those stats back to the ConfigureMicrophone page. The language
 * properties choose the script text shown.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MynaRecorder.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MynaRecorder.ViewModels {
    class VARAutoConfigureViewModel : ViewModelBase, IView {
        public const string ViewName = "VARAutoConfigure";

        private string _deviceName;

        public ICommand ReturnCommand { get; private set; }
        private readonly MainWindowViewModel MainVM;
        /// <summary>
        /// Must be set before Activated or ReturnCommand runs, since both call into the view.
        /// </summary>
        public VARAutoConfigureView TheView { get; set; }

        public VARAutoConfigureViewModel(MainWindowViewModel mainVM) {
            ReturnCommand = new RelayCommand(() => NavigateBack());
            MainVM = mainVM;

            LangSelection = MainVM.UserPreferences.DefaultLanguage;

            // Falls back to the resource default when no preferred language is stored.
            if(string.IsNullOrEmpty(LangSelection)) {
                LangSelection = Properties.Resources.DefaultLanguage;
            }
        }

        private void NavigateBack() {
            TheView.OnLeavingPage();

            Messenger.Default.Send<NavigateMessage>(new NavigateMessage("ConfigureMicrophone", Stats));
        }

        public void Activated(object state) {
            _deviceName = state as string;
            // Each visit starts with no analysis, so going back without one sends null.
            Stats = null;
            RaisePropertyChanged("LanguageOptions");
            RaisePropertyChanged("ScriptLanguage");
            DelegateRecordProperties();
        }

        private void DelegateRecordProperties() {
            // These are fixed values rather than user preferences, so every take uses the same
            // rate, mic level and length cap of 22.
            RecordingProperties recProps = new RecordingProperties(true) {
                Filters                  = (uint)FilterType.MemoryBuffer,
                DeviceName               = _deviceName,
                SampleRate               = AudioConstants.SAMPLE_RATE_16KHZ,
                RecordingThreshold       = 0,
                MaxRecordingTime         = 22,
                MicLevel                 = AudioConstants.DEFAULT_MIC_LEVEL
            };

            TheView.OnActivate(recProps);
        }

        public AFStats Stats { get; private set; }

        public void AnalyseRecording(AudioByteStream bs) {
            try {
                if(bs == null)
                    throw new InvalidDataException("CANNOT APPLY FILTER: ORIGINAL RECORDING IS NULL");

                VoiceActivationMeter vam = new VoiceActivationMeter(bs, AudioConstants.PEAK_DIVISOR);
                Stats                    = vam.Stats;

                // Set after Stats is taken from the meter, so the divisor stored with the stats is
                // the same value given to the meter.
                Stats.QuietDivisor       = AudioConstants.PEAK_DIVISOR;

                if(vam.Filtered == null)
                    throw new DataException("Filtered stream is null");
            }
            catch(Exception e) {
                // Errors are only shown. A null stream leaves Stats null, so the check below keeps
                // the page open. A null Filtered stream throws after Stats is set, so navigation
                // can still follow.
                MessageBox.Show(e.Message);
            }

            // A zero threshold counts as a failed analysis, and the page stays open.
            if(Stats != null && Stats.Threshold > 0)
                NavigateBack();                 // Automatically return to parent page
        }

        public string  LangSelection { get; private set; }

        public Language ScriptLanguage {
            get { return Language.Lookup(LangSelection); }
            set {
                if(value != null) {
                    // Raises Script because the script text depends on the language; a null value
                    // is ignored.
                    LangSelection = value.Key;
                    RaisePropertyChanged("Script");
                }
            }
        }


        public List<Language> LanguageOptions {
            get { return Language.AllLanguages().Values.ToList(); }
        }


        /// <summary>
        /// Shown in place of a script when LangSelection matches no language.
        /// </summary>
        public string Script => ScriptLanguage != null
                                ? ScriptLanguage.VAScript
                                : "SELECTED LANG == NULL";
    }

}
