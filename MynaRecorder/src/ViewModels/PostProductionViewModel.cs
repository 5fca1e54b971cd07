/*
 * Lists the files produced for the last recording and lets the user open them. Reset clears the
 * list and inserts one placeholder ProductionItem per expected file type; PostFile then fills in
 * each placeholder's filename as production finishes, and the WAV file supplies the displayed
 * duration. Collection changes run on the WPF dispatcher, and ReturnCommand sends a navigation
 * message to the home page.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MynaDataCommon;
using MynaRecorder.Recording;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Exposed as view "PostProduction"; Activated re-raises the list and status so a returning
    /// view shows current values.
    /// </summary>
    class PostProductionViewModel : GalaSoft.MvvmLight.ViewModelBase, IView
    {
        public const string ViewName = "PostProduction";

        public string titleText
        {
            get
            {
                return "Myna File Production";
            }
        }

        public string descriptionText
        {
            get
            {
                return "Producing Myna files for last recording:";
            }
        }

        public ICommand ReturnCommand { get; private set; }

        public ObservableCollection<ProductionItem> FileProductionSource { get; } = new ObservableCollection<ProductionItem>();

        /// <summary>
        /// Only ReturnCommand is set up here; the list starts empty until Reset fills it.
        /// </summary>
        public PostProductionViewModel(MainWindowViewModel mainVM)
        {
            ReturnCommand = new RelayCommand(() => { NavigateHome(); });
        }

        /// <summary>
        /// Changes go through Dispatcher.Invoke because the bound collection must be changed on the
        /// UI thread, and Invoke waits for completion, so clears and inserts happen in call order.
        /// </summary>
        private void ClearCollection()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                FileProductionSource.Clear();
            });
        }

        private void Insert(ProductionItem pi)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.FileProductionSource.Add(pi);
            });
        }

        /// <summary>
        /// Title and duration are cleared even when evt is null, which leaves an empty list.
        /// Otherwise items appear in the order Json, WavFile, Mp3File, then Transcription if hassrt
        /// and Mp4File if hasmp4.
        /// </summary>
        public void Reset(CalendarEvent evt, bool hasmp4, bool hassrt)
        {
            ClearCollection();
            MeetingTitle = null;
            _duration = null;
            if (evt != null)
            {
                MeetingTitle = evt.Title;

                Insert(new ProductionItem(ProductionItem.Type.Json));
                Insert(new ProductionItem(ProductionItem.Type.WavFile));
                Insert(new ProductionItem(ProductionItem.Type.Mp3File));
                if (hassrt)
                {
                    Insert(new ProductionItem(ProductionItem.Type.Transcription));
                }
                if (hasmp4)
                {
                    Insert(new ProductionItem(ProductionItem.Type.Mp4File));
                }
            
                RaisePropertyChanged("FileProductionSource");
            }
        }

        /// <summary>
        /// Updates the first item of the given type, so that type must have been inserted by the
        /// preceding Reset. Only the WavFile posting sets the duration shown by DurationFmt.
        /// </summary>
        public void PostFile(ProductionItem.Type itemtype, string filename)
        {
            ProductionItem item = FileProductionSource.Where(x => x.ItemType == itemtype).FirstOrDefault();
            item.SetFile(filename);
            if (itemtype == ProductionItem.Type.WavFile)
            {
                _duration = item.Duration;
                RaisePropertyChanged("DurationFmt");
            }

            RaisePropertyChanged("FileProductionSource");
        }

        public void SetStatusText(string text)
        {
            StatusText = text;
        }

        private void NavigateHome()
        {
            Messenger.Default.Send(new NavigateMessage("HomePage", null));
        }

        public void Activated(object state)
        {
            RaisePropertyChanged("FileProductionSource");
            RaisePropertyChanged("StatusText");
        }

        private string _meetingTitle = null;
        private string _statusText = null;
        private TimeSpan? _duration = null;
        /// <summary>
        /// Raises a change only when the value differs, so setting the same text twice notifies
        /// once.
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                if (value != _statusText)
                {
                    _statusText = value;
                    RaisePropertyChanged("StatusText");
                }
            }
        }

        /// <summary>
        /// Empty until a WAV file is posted. For example, 1 h 2 min 5 s gives "Duration: 01:02:05";
        /// the hh format shows only the hours component, so whole days are not shown.
        /// </summary>
        public string DurationFmt
        {
            get
            {
                if (!_duration.HasValue)
                {
                    return "";
                }
                return "Duration: " + _duration.Value.ToString(@"hh\:mm\:ss");
            }
        }

        /// <summary>
        /// Unlike StatusText, this raises a change on every set, even when the value is unchanged.
        /// </summary>
        public string MeetingTitle
        {
            get { return _meetingTitle; }
            set
            {
                _meetingTitle = value;
                RaisePropertyChanged("MeetingTitle");
            }
        }

        /// <summary>
        /// Warns when the file no longer exists; otherwise it passes the path to Process.Start to
        /// open it with its associated application. Any exception is reported in a message box
        /// rather than propagated.
        /// </summary>
        public void Open(ProductionItem item)
        {
            try
            {
                if (!File.Exists(item.Filename))
                {
                    MessageBox.Show($"{item.Filename} has been moved or deleted", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    Process.Start(item.Filename);
                }
       
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening " + item.Filename + " - " + ex.Message, "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
