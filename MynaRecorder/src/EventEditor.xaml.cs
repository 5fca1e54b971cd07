/*
 * Dialog that binds to itself so the user can retype the scheduled start and end of one
 * CalendarEvent as hour:minute text. The setters parse the text onto today's date and offer it to
 * the event's adjust methods. They then raise notifications so the bound boxes and title refresh.
 * Changed becomes true after any accepted edit, so the caller can read it after the window closes;
 * edits go straight into the passed-in event.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MynaDataCommon;

namespace MynaRecorder
{
    /// <summary>
    /// Window for editing the start and end times of a calendar event.
    /// </summary>
    public partial class EventEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The event being edited; its times are changed in place, not on a copy.
        /// </summary>
        private CalendarEvent _ce;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// <c>true</c> if the event times have changed; <c>false</c> otherwise
        /// </summary>
        /// <value>
        ///   <c>true</c> if changed; otherwise, <c>false</c>.
        /// </value>
        public bool Changed { get; private set; }

        public EventEditor(CalendarEvent ce)
        {
            InitializeComponent();
            _ce = ce;
            DataContext = this;
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]
                                              string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Formats a datetime as yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns></returns>
        public static string ConvertTime(DateTime dt)
        {//2004-02-12T15:19:21
            // Month, day, hour, minute and second are padded to two digits while the year is not,
            // e.g. 9:07:03 gives 09:07:03.
            var date = string.Format("{0}-{1:00}-{2:00}", dt.Year, dt.Month, dt.Day);

            var tm = string.Format("{0:00}:{1:00}:{2:00}", dt.Hour, dt.Minute, dt.Second);

            return date + "T"  + tm;
        }

        /// <summary>
        /// Rebuilt on each read, which is why the setters raise EventTitle after a time changes.
        /// </summary>
        public string EventTitle { get => _ce.Title + " " + _ce.ScheduledStartEnd; }

        public string StartTime
        {
            get=>_ce.ScheduledStart.ToShortTimeString(); 
            set
            { 
                try
                {
                    // Example: "14:05" splits into 14 and 5 and becomes today at 14:05. Text
                    // without a colon or with non-digits throws, and the empty catch leaves the
                    // event untouched.
                    var tmp = value.Split(':');
                    var hour = Convert.ToInt32(tmp[0]);
                    var min = Convert.ToInt32(tmp[1]);
                    var dt = DateTime.Today + new TimeSpan(hour, min, 0);
                    // When AdustStartDebug accepts the new start, the end is set equal to it and
                    // EndTime is refreshed to show that.
                    if (_ce.AdustStartDebug(dt))
                    {
                        _ce.ScheduledEnd = _ce.ScheduledStart;
                        OnPropertyChanged("EndTime");
                        Changed = true;
                        OnPropertyChanged("EventTitle");
                    }
                    else
                    {
                        // On rejection, re-raising StartTime makes the box re-read and show the
                        // unchanged start.
                        OnPropertyChanged("StartTime");
                    }
                }
                catch
                {
                }
            }
        }

        public string EndTime
        {
            get => _ce.ScheduledEnd.ToShortTimeString(); 
            set
            { 
                try
                {
                    var tmp = value.Split(':');
                    var hour = Convert.ToInt32(tmp[0]);
                    var min = Convert.ToInt32(tmp[1]);
                    var dt = DateTime.Today + new TimeSpan(hour, min, 0);
                    // An accepted end only marks Changed and refreshes the title; a rejected one
                    // re-raises EndTime to restore the shown value.
                    if (_ce.AdustEndDebug(dt))
                    {
                        Changed = true;
                        OnPropertyChanged("EventTitle");
                    }
                    else
                    {
                        OnPropertyChanged("EndTime");
                    }
                }
                catch
                {
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing does not reset Changed, so the opener can still read the result.
            Close();
        }
    }
}
