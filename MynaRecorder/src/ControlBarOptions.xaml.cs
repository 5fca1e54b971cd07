/*
 * Pop-up window opened from a MeetingControlBar that shows the meeting title, spoken language,
 * microphone level and VARIsActive status, using itself as DataContext. The constructor takes the
 * Microphone from the bar's HomePageViewModel and preloads two status images keyed by integer
 * codes. On load the window places itself under the bar's options button, fills the language list,
 * raises change notifications so bindings read current values, and turns on sample aggregation in
 * the recording manager. Window_Closed turns that aggregation off again.
 */
using System; using MynaRecorder.Properties;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MynaRecorder.Core;
using MynaRecorder.ViewModels;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for ControlBarOptions.xaml
    /// </summary>
    public partial class ControlBarOptions : Window, INotifyPropertyChanged
    {
        private const int BUTTON_VAR_CONFIGURED = 0;
        private const int BUTTON_VAR_NOT_CONFIGURED = 1;
        /// <summary>
        /// Holds the two status images, keyed by BUTTON_VAR_CONFIGURED and
        /// BUTTON_VAR_NOT_CONFIGURED.
        /// </summary>
        private Dictionary<int, BitmapImage> ImageBin { get; set; } = new Dictionary<int, BitmapImage>();

        private MeetingControlBar CtrlBar { get; set; }

        private Dictionary<string, Language> _languageOptions;

        private string _meetingTitle;

        private Microphone _mic;

        public string LangSelection { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ControlBarOptions(MeetingControlBar parentWindow, string title, string userlang)
        {
            InitializeComponent();
            this.CtrlBar = parentWindow;
            _meetingTitle = title;
            _languageOptions = ViewModels.Language.AllLanguages();
            LangSelection = userlang;
            // A null or empty userlang falls back to the resource DefaultLanguage, so SelectedLang
            // always has a key to look up.
            if (string.IsNullOrEmpty(LangSelection))
            {
                LangSelection = MynaRecorder.Properties.Resources.DefaultLanguage;
            }
            DataContext = this;

            // Requires the bar's DataContext to be a HomePageViewModel; any other type makes the
            // cast throw.
            _mic = ((HomePageViewModel)CtrlBar.DataContext).RecordingMgr.Mic;

            ImageBin.Add(BUTTON_VAR_CONFIGURED, new BitmapImage(new Uri(@"/resource/tick85_white.png", UriKind.Relative)));
            ImageBin.Add(BUTTON_VAR_NOT_CONFIGURED, new BitmapImage(new Uri(@"/resource/neutral85_white.png", UriKind.Relative)));
          
        }

        /// <summary>
        /// Prepares the PropertyChange event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]
                                              string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the bitmap image based on an integer index code.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        private BitmapImage BI(int id)
        {
            // The indexer throws KeyNotFoundException for any id other than the two added in the
            // constructor.
            return ImageBin[id];
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetPositionRelative();
            // show appropriate state

            DataContext = this;
            // These notifications are needed because MicDeviceName, VAStatusImage and
            // MicrophoneLevelStr are computed and raise nothing on their own.
            cbLanguages.ItemsSource = LanguageOptions;
            OnPropertyChanged("MeetingTitle");
            OnPropertyChanged("MicDeviceName");
            OnPropertyChanged("MicrophoneLevelStr");
            OnPropertyChanged("VAStatusImage");
            // The null-conditional call skips aggregation when the bar has no recording manager.
            CtrlBar.GetRecordingManager?.SetSampleAggregate(true);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            CtrlBar.GetRecordingManager?.SetSampleAggregate(false);
        }

        public double MicrophoneLevel
        {
            get
            {
                // With no microphone, reads return 0.0 and writes are dropped. The setter still
                // notifies both level properties so the rounded display follows.
                if (_mic != null)
                {
                    return _mic.MicrophoneLevel;
                }
                return 0.0;
            }
            set
            {
                if (_mic != null)
                {
                    _mic.MicrophoneLevel = value;
                }
                OnPropertyChanged("MicrophoneLevel");
                OnPropertyChanged("MicrophoneLevelStr");
            }
        }

        public string MicDeviceName => CtrlBar.GetRecordingManager.AudioMgr.MicProps.DeviceName;

        public BitmapImage VAStatusImage
        {
            get
            {
                // An inactive VAR shows the neutral image; otherwise the tick image is shown.
                if (CtrlBar.GetRecordingManager.AudioMgr.MicProps.VARIsActive == false)
                {
                    return BI(BUTTON_VAR_NOT_CONFIGURED); // not enabled
                }
                return BI(BUTTON_VAR_CONFIGURED); // configured and enabled
            }
        }

        /// <summary>
        /// Rounds to one decimal for display, e.g. 0.76 becomes 0.8.
        /// </summary>
        public double MicrophoneLevelStr => Math.Round(MicrophoneLevel, 1);

        public void SetPositionRelative()
        {
            // Puts the window's top edge directly under the control bar.
            this.Top = CtrlBar.Top + CtrlBar.ActualHeight; // add gap into pos
            var loc = CtrlBar.BtnOptions.PointToScreen(new Point(0d, 0d));
            // PointToScreen gives device pixels, and TransformFromDevice converts them to WPF
            // units. Example: a button at X 400 with width 40 has its center at 420, so a 200-wide
            // window gets Left 320.
            Point transformedPos = PresentationSource.FromVisual(CtrlBar).CompositionTarget.TransformFromDevice.Transform(loc);
            double buttonCenter = transformedPos.X + (CtrlBar.BtnOptions.Width / 2.0);
            this.Left = buttonCenter - ((this.Width / 2.0));
        }

        public List<Language> LanguageOptions
        {
            // Builds a new list from the dictionary values on each read.
            get => _languageOptions.Values.ToList();
        }

        public Language SelectedLang
        {
            // Reading requires LangSelection to be a key from AllLanguages; writing stores only
            // the chosen language's Key.
            get => _languageOptions[LangSelection];
            set => LangSelection = value.Key;
        }

        public string MeetingTitle
        {
            get
            {
                return _meetingTitle;
            }
            set
            {
                if (value != _meetingTitle)
                {
                    // A null or empty title is ignored, but change is still raised so a cleared
                    // text box shows the previous title again.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _meetingTitle = value;
                    }
                    OnPropertyChanged("MeetingTitle");
                }
            }
        }
    }
}
