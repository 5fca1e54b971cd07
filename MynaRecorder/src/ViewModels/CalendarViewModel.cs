/*
 * Presents the calendar's events through a CollectionViewSource over the data source's calendar
 * data, narrowed by one of three filter states. Commands go home, switch the filter, or refresh
 * the calendar. A refresh fetches the calendar when signed in, re-points the view's source,
 * re-raises the bound properties and re-runs the filter. Activation with the state "REFRESH"
 * fetches at once and starts a five-minute timer that repeats the refresh on the UI thread without
 * error dialogs. A disconnect nulls the source, so each method checks the view for null before
 * refreshing it.
 */
using System;
using GalaSoft.MvvmLight;
using System.Windows;
using System.ComponentModel;
using GalaSoft.MvvmLight.Command;
using System.Windows.Data;
using System.Windows.Input;

using MynaDataCommon;
using GalaSoft.MvvmLight.Messaging;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Win32;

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
    class CalendarViewModel : ViewModelBase, IView
    {
        public const string ViewName = "Calendar";
        /// <summary>
        /// Filter modes read by ApplyFilter and by the three button colour properties.
        /// </summary>
        public enum FilterState
        {
            All,
            Recording,
            Recent
        }

        /// <summary>
        /// Backing field for Loading, which drives WaitBarVisibility.
        /// </summary>
        private bool _loading = false;

        internal CollectionViewSource  CVSCalendarEvents { get; set; }

        readonly MainWindowViewModel MainVM;
        readonly RecordingsViewModel _recVM;

        public System.ComponentModel.ICollectionView FilteredCalendar { get { return CVSCalendarEvents.View; } }


        /******************************************************************/

        /// <summary>
        /// ICommand property for return to home page command.
        /// </summary>
        public ICommand ReturnCommand { get; private set; }

        public ICommand FilterAllCommand { get; private set; }
        public ICommand FilterRecordingCommand { get; private set; }
        public ICommand FilterRecentCommand { get; private set; }

        public ICommand ResumeRecordingCommand { get; private set; }



		public ICommand RefreshCalendarCommand { get; private set; }

        /******************************************************************/



		public FilterState EventsFilterState { get; private set; }

        /// <summary>
        /// Read through MainVM on every access, so it always follows whatever source
        /// MainVM.DataSource currently holds.
        /// </summary>
        private ICalendarDataSource DataSrc { get { return MainVM.DataSource.Src; } }

        /// <summary>
        /// Initializes a new instance of the CalendarViewModel class.
        /// </summary>
        public CalendarViewModel(MainWindowViewModel mainVM)
        {
            this.MainVM = mainVM;
            _recVM = MainVM.RecordingsVM;

			MainVM.DataSource.OnDisconnect += DataSource_OnDisconnect;

			// The Filter handler runs for each item whenever the view is built or refreshed.
			CVSCalendarEvents = new CollectionViewSource() { Source = DataSrc.Calendar.Data };
            CVSCalendarEvents.Filter += new FilterEventHandler(ApplyFilter);

            // The startup filter is Recording, or All if that preference is set; Recent is never
            // restored because FilterRecent does not touch the preference.
            EventsFilterState = FilterState.Recording;
            if ( MainVM.UserPreferences.ShowAllFilter) EventsFilterState = FilterState.All;

			ReturnCommand = new RelayCommand(
				() =>
				{
					NavigateHome();
				}
				);
			FilterAllCommand = new RelayCommand(
				() =>
				{
					FilterAll();
				}
				);
			FilterRecordingCommand = new RelayCommand(
				() =>
				{
					FilterRecording();
				}
				);

			FilterRecentCommand = new RelayCommand(
				() =>
				{
					FilterRecent();
				}
				);

			RefreshCalendarCommand = new RelayCommand(
				 () =>
				 {
					 RefreshCalendar();
				 }
				 );
        }

        /// <summary>
        /// Drives the periodic silent refresh; it is started only by setCalendarRefreshTimer.
        /// </summary>
        System.Timers.Timer aTimer = new System.Timers.Timer();

        private void setCalendarRefreshTimer()
        {
            // Removing before adding keeps one handler attached when Activated runs "REFRESH" more
            // than once; otherwise each tick would refresh once per activation.
            aTimer.Elapsed -= OnTimedEvent;
            aTimer.Elapsed += OnTimedEvent;
            // 300000 ms is five minutes; setting Enabled starts the timer.
            aTimer.Interval = 300000;
            aTimer.Enabled = true;
        }

        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the refresh is marshalled to the UI
            // thread, which owns the view and any message boxes; passing false suppresses the
            // error dialog.
            Application.Current.Dispatcher.Invoke(() =>
            {
                RefreshCalendar(false);
            });
        }

        /// <summary>
        /// Called when the data src is shut down 
        /// </summary>
        private void DataSource_OnDisconnect(object sender, EventArgs e)
        {
            // With the source null, CVSCalendarEvents.View is null, which is why every Refresh
            // call below is guarded.
            CVSCalendarEvents.Source = null;
        }

        private void ApplyFilter(object sender, FilterEventArgs e)
        {
            // Assumes every item in the calendar data is a CalendarEvent.
            CalendarEvent ce = (CalendarEvent)e.Item;
            // All shows every event not yet recorded; Recording also requires the Recording flag;
            // Recent shows recorded events that have not passed their end time. For example, a
            // recorded meeting still in progress appears only under Recent.
            switch (EventsFilterState)
            {
                case FilterState.All:
                    e.Accepted = !ce.HasRecorded;
                    break;
                case FilterState.Recording:
                    e.Accepted = !ce.HasRecorded && ce.Recording;
                    break;
                case FilterState.Recent:
                    e.Accepted = ce.HasRecorded && !ce.PassedEndTime;
                    break;
            }
        }


        internal void TabLeft()
        {
            NavigateHome();
        }

        /// <summary>
        /// The active filter's button is Thistle and the others SlateGray; FilterChange raises all
        /// three.
        /// </summary>
        public string FilterAllBackCol { get { return EventsFilterState == FilterState.All ? "Thistle" : "SlateGray"; } }
        public string FilterRecentBackCol { get { return EventsFilterState == FilterState.Recent ?  "Thistle" : "SlateGray"; } }
        public string FilterRecBackCol { get { return EventsFilterState == FilterState.Recording ? "Thistle": "SlateGray"; } }

        public Visibility LoggedInVisibilty
        {
            get
            {
                return !DataSrc.IsLoggedIn() ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public string LoggedInAccount
        {
            get
            {
                string acct = DataSrc.AccountName();
                // A null or empty account name shows "Not signed-in".
                return !string.IsNullOrEmpty(acct) ? acct : "Not signed-in";

            }
        }




        /******************************************************************/

        private void NavigateHome()
        {
            Messenger.Default.Send<NavigateMessage>(new NavigateMessage("HomePage"));
        }


		private void FilterAll()
		{
            FilterChange(FilterState.All);
            // Only All and Recording are persisted, as the ShowAllFilter preference.
            MainVM.UserPreferences.ShowAllFilter = true;
		}

		private void FilterRecording()
		{
            FilterChange(FilterState.Recording);
            MainVM.UserPreferences.ShowAllFilter = false;
		}

		private void FilterRecent()
		{
            FilterChange(FilterState.Recent);
		}

        private void FilterChange(FilterState fs)
        {
            // The state is set first, so the colour getters and the re-run filter both see the new
            // value.
            EventsFilterState = fs;
            RaisePropertyChanged("FilterRecBackCol");
            RaisePropertyChanged("FilterAllBackCol");
            RaisePropertyChanged("FilterRecentBackCol");
            if (CVSCalendarEvents.View != null)
            {
                CVSCalendarEvents.View.Refresh();
            }
        }




        internal void ResumeRecording(CalendarEvent evt)
        {

            // An ended meeting is not resumed; the view is still refreshed so its row is
            // re-filtered, for example dropping out of Recent.
            if (evt.PassedEndTime)
            {
                MessageBox.Show("This meeting has passed end time", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Information);
                if ( CVSCalendarEvents.View != null)
                {
                    CVSCalendarEvents.View.Refresh();
                }
                return;
            }

            evt.Resume();
        }

        /// <summary>
        /// Debug mode only: edits the event's times and sends them to the calendar.
        /// </summary>
        internal async void EditEvent(CalendarEvent evt)
        {
            // Only in debug mode; a null event or an editor closed without changes does nothing.
            if (evt == null || !MainVM.UserPreferences.DebugMode) return;
            var editor = new EventEditor(evt);
            editor.ShowDialog();
            if (!editor.Changed) return;
            // A rejected update shows an error, but the view is refreshed either way.
            if (!await DataSrc.UpdateEventStartEnd(evt))
                MessageBox.Show("The calendar did not accept the new times", "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
            Refresh();
        }


        private async Task RefreshCalendar(bool showError=true)
        {
            // Raises WaitBarVisibility, which shows the wait bar only while signed in.
            Loading = true;

            // When not signed in, no fetch is made and the existing data is simply re-filtered.
            if (DataSrc.IsLoggedIn())
            {
                await DataSrc.FetchCalendar(MainVM.UserPreferences.CalendarLookaheadDays, MainVM.UserPreferences.DefaultLanguage);
                // Reassigning the source restores the view after a disconnect has nulled it.
                CVSCalendarEvents.Source = DataSrc.Calendar.Data;
            }

            Refresh();

            Loading = false;

            // The load error is checked after the wait bar is hidden and is always cleared, so the
            // same error is reported at most once; timer refreshes clear it silently.
            if (DataSrc.Calendar.LoadException != null)
            {
                if ( showError)
                {
                    MessageBox.Show(DataSrc.Calendar.LoadException.Message, "MynaRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                DataSrc.Calendar.LoadException = null;
            }
        }

        private void TestEvents()
        {
        }

        internal void UpdateRecordingStatus()
        {
            // The calendar is told about the preference change before the view re-evaluates each
            // event.
            DataSrc.Calendar.OnNotifyUserPrefChange();
            if ( CVSCalendarEvents.View!=null)
            { 
                CVSCalendarEvents.View.Refresh(); 
            }
        }


        public void Activated(object state)
        {
            RaisePropertyChanged("LoggedInVisibilty");

            if ( state != null)
            {
                if ( state.ToString() == "REFRESH")
                {
                    // Not awaited, so the timer starts and RPC runs while the fetch may still be
                    // in progress.
                    RefreshCalendar(true);
                    setCalendarRefreshTimer();
                }
            }

            RPC();
        }

        /// <summary>
        /// UI has changed the manual recording status
        /// </summary>
        /// <param name="evt"></param>
        internal void EventStateChange( CalendarEvent evt)
        {
            if (evt == null)
                return;

            // An event in override stores its current Recording value as the override; otherwise
            // any override is removed.
            if ( evt.InOverride)
            {
                DataSrc.Calendar.SetMeetingOverride(evt, evt.Recording);
            }
            else
            {
                DataSrc.Calendar.ClearMeetingOverride(evt);
            }

            // Only the Recording filter depends on the Recording flag, so the other filters skip
            // the refresh.
            if ( EventsFilterState==FilterState.Recording && CVSCalendarEvents.View!=null)
            { 
                CVSCalendarEvents.View.Refresh(); 
            }
        }

        /// <summary>
        /// Re-raises every property that depends on the data source, so bindings reread the view,
        /// account name and calendar name.
        /// </summary>
        private void RPC()
        {
            RaisePropertyChanged("CalendarName");
            RaisePropertyChanged("CalendarVisibility");
            RaisePropertyChanged("WaitBarVisibility");
            RaisePropertyChanged("FilteredCalendar");
            RaisePropertyChanged("LoggedInAccount");
        }


        private void Refresh()
        {
            RPC();
            if ( CVSCalendarEvents.View!=null)
            { 
                CVSCalendarEvents.View.Refresh(); 
            }
        }

        private bool Loading
        {
            get
            { return _loading; }

            set
            {
                // Raises the change only when the value differs, so repeated sets do not re-query
                // the wait bar.
                if (value != _loading)
                {
                    _loading = value;
                    RaisePropertyChanged("WaitBarVisibility");
                }
            }
        }


        public Visibility WaitBarVisibility
        {
            get
            {
                return DataSrc.IsLoggedIn() && Loading ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public Visibility CalendarVisibility
        {
            get
            {
                // Always Visible, whatever the sign-in or load state.
                return Visibility.Visible;
            }
        }

        public string CalendarName
        {
            get
            {
                return DataSrc.Calendar.DisplayName();
            }
        }

    }
}
