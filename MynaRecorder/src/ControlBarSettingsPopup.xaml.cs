using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MynaRecorder.ViewModels;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for ControlBarSettingsPopup.xaml
    /// </summary>
    public partial class ControlBarSettingsPopup : Window, INotifyPropertyChanged
    {
        private Dictionary<string, Language> _languageOptions;
        private MeetingControlBar _ctrlBar;

        private string _meetingTitle;

        public string LangSelection { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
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
        /// Initializes a new instance of the <see cref="ControlBarSettingsPopup" /> class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="userlang">The userlang.</param>
        /// <param name="ctrlBar">The control bar.</param>
        public ControlBarSettingsPopup(string title, string userlang, MeetingControlBar ctrlBar)
        {
            InitializeComponent();
            _ctrlBar = ctrlBar;
            _meetingTitle = title;
            _languageOptions = ViewModels.Language.AllLanguages();
            LangSelection = userlang;
            // A null or empty user language falls back to the resource default.
            if (string.IsNullOrEmpty(LangSelection))
            {
                LangSelection = MynaRecorder.Properties.Resources.DefaultLanguage;
            }
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Right-aligns the popup with the control bar's right edge, 10 units below it. For
            // example, a bar at Left 100 and 400 wide ends at 500, so a 200-wide popup gets Left
            // 300. ActualWidth is only valid after layout, so this runs on Loaded.
            var x = _ctrlBar.Left + _ctrlBar.ActualWidth;
            Left = x - ActualWidth;
            Top = _ctrlBar.Top + _ctrlBar.ActualHeight + 10.0;
            DataContext = this;
            // Binds to a copied list, so later changes to the options dictionary are not shown.
            cbLanguages.ItemsSource = LanguageOptions;
            OnPropertyChanged("MeetingTitle"); // this will update the display
        }

        /// <summary>
        /// Gets the Language tuples as a collection.
        /// </summary>
        /// <value>
        /// The language options.
        /// </value>
        public List<Language> LanguageOptions
        {
            get => _languageOptions.Values.ToList();
        }

        /// <summary>
        /// Gets or sets the default language for STT.
        /// </summary>
        /// <value>
        /// The selected language.
        /// </value>
        public Language SelectedLang
        {
            // Throws KeyNotFoundException if LangSelection is not a key of AllLanguages.
            get => _languageOptions[LangSelection];
            // Only the key is stored, and a null value throws.
            set => LangSelection = value.Key;
        }

        /// <summary>
        /// Gets or sets the meeting title.
        /// </summary>
        /// <value>
        /// The meeting title.
        /// </value>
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
                    // A null or empty title is refused, but notification still fires so the text
                    // box reverts to the previous title.
                    if (!string.IsNullOrEmpty(value)) // if not empty
                    {
                        _meetingTitle = value;
                    }
                    OnPropertyChanged("MeetingTitle");
                }
            }
        }
    }
}
