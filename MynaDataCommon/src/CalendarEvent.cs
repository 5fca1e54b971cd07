/*
 * Models one calendar meeting as a bindable WPF list item that drives recording. It holds
 * scheduled and actual times, a recording flag with a filter-derived default, and display strings.
 * The constructor sets both times to MinValue. For an ad-hoc event it instead issues a local id
 * and records from now until DateTime.MaxValue. SetMasterRecord computes the default from the
 * filters and copies it into Recording, and the RecordingChb setter lets the UI override it.
 * Start, Stop and Resume track each recording segment, and Resume bumps Part so titles and
 * filenames differ per segment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MynaDataCommon
{
    public class CalendarEvent : INotifyPropertyChanged
    {
        #region pretty display 

        public event PropertyChangedEventHandler PropertyChanged;
        public string Lang { get; set; }

        /// <summary>
        /// Ad-hoc ids come from LOCALUID plus the static LocalCounter shared by all instances, so
        /// successive ad-hoc events get suffixes .0, .1 and so on. SetRecord(false) runs first, so
        /// a scheduled event starts off until SetMasterRecord or the UI turns it on.
        /// </summary>
        public CalendarEvent(string acct, string title, string id, string language, bool isAdhoc=false)
        {
            AccountName = acct;
            OriginalTitle = title;
            Lang = language;
            ScheduledStart = DateTime.MinValue;
            ScheduledEnd = DateTime.MinValue;
            if (isAdhoc)
            {
                CalId = string.Format("{0}.{1}", LOCALUID, LocalCounter++);
            }
            else
            {
                CalId = id;
            }
            SetRecord(false);
            HasNotifiedToast = false;
            Part = 0;
            // AdHocRecording is computed from the CalId prefix, so this check only works because
            // CalId was assigned above.
            if(this.AdHocRecording) {
                this.ScheduledStart = DateTime.Now; //START NOW!
                this.ScheduledEnd = DateTime.MaxValue;
                MasterRecording = true; //YES RECORD IT.
                SetRecord(true);
        }
        }   

        public void UpdateTitle(string titl)
        {
            this.OriginalTitle = titl;
        }

        /// <summary>
        /// A time at or before now is rejected and leaves ScheduledStart unchanged.
        /// </summary>
        public bool AdustStartDebug(DateTime tmp)
        {
            if (tmp <= DateTime.Now) return false;
            this.ScheduledStart = tmp;
            return true;
        }

        /// <summary>
        /// The end must lie both in the future and after the current ScheduledStart, so set the
        /// start first when moving both.
        /// </summary>
        public bool AdustEndDebug(DateTime tmp)
        {
            if (tmp <= DateTime.Now) return false;
            if (tmp <= this.ScheduledStart) return false;
            this.ScheduledEnd = tmp;
            return true;
        }

        public const string LOCALUID = "$$$LOCAL$$$";

        public bool AdHocRecording { get { return CalId.StartsWith(LOCALUID); } }
        public string OnlineMeetingUrl { get; set; }
        public string MPT {get; set;}
        public bool IsScheduled { get { return !AdHocRecording; } }

        public string CalId { get; private set; } //we need to know the calendar id to be able to find it when we make changes

        public string AccountName { get; private set; }
        /// <summary>
        /// Part is 0 until the first Resume, so "Standup" becomes "Standup.Pt1" after one resume.
        /// The keyword filters and filenames see the suffixed form.
        /// </summary>
        public string Title{ get {
                if (Part == 0) return OriginalTitle;
                return string.Format("{0}.Pt{1}", OriginalTitle, Part);
            } }
        string OriginalTitle { get; set; }
        public string LoggingTitle { get { return Title + " " + ScheduledStartEnd; } }
        public bool HasRecorded { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsOnline { get; set; }
        public string ColourId { get; set; }
        public bool ExtendOffer { get; set; } = true;
        public List<string> Categories { get; set; } = new List<string>();
        
        public string CategoryMatch { get; private set; }
        public List<string> Attendees = new List<string>();
        /// <summary>
        /// Null or empty categories are ignored, and a category already present is not added again.
        /// The comparison is case-sensitive.
        /// </summary>
        public void AddCategory(string cat)
        {
            if (string.IsNullOrEmpty(cat)) return;
            if (Categories.IndexOf(cat) >= 0) return;
            Categories.Add(cat);
        }
        public string ScheduledStartEnd { get { return string.Format("{0}-{1}", ScheduledStart.ToShortTimeString(), ScheduledEnd.ToShortTimeString()); } }

        public DateTime ScheduledStart { get; set; }

        public DateTime ScheduledEnd { get; set; }
        /// <summary>
        /// This is only meaningful after Start and Stop have both set the actual times.
        /// </summary>
        public double AbsDurationSeconds { get {
                return (ActualStopTime - ActualStartTime).TotalSeconds;
            } }
        public DateTime  ActualStartTime { get; private set; }
        public DateTime ActualStopTime { get; private set; }


        /// <summary>
        /// Month is 1-based and MonthString indexes a 0-based array, so 5 March gives "05 March".
        /// </summary>
        public string Date { get { return string.Format("{0:00} {1}", ScheduledStart.Day, MonthString(ScheduledStart.Month - 1)); } }
        static readonly string[] Months = new string[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        static int LocalCounter { get; set; } = 0;

        public bool Recording { get; private set; }
        public bool MasterRecording { get; private set; } // default.  which is determined  by filters etc.

        /// <summary>
        /// This is true when the user's checkbox differs from the filter default, and it selects
        /// the unlinked image.
        /// </summary>
        public bool InOverride { get { return !(MasterRecording == Recording); } }
        /// <summary>
        /// The lead time is in seconds and moves the start earlier: with a start at 10:00 and a
        /// lead of 30, this is true from 09:59:30.
        /// </summary>
        public bool PassedStartTime(int startleadtime) { return DateTime.Now >= ScheduledStart - new TimeSpan(0, 0, startleadtime);  } 
        public bool PassedEndTime { get { return DateTime.Now >= ScheduledEnd; } }

        public bool IsCurrent(int startleadtime)
        {
            bool startsPassed = PassedStartTime(startleadtime);
            return Stopped == false && startsPassed == true && PassedEndTime == false;
        }

        /// <summary>
        /// A null value from a three-state checkbox becomes false. ItemBkColor and LinkImage are
        /// also raised because both read Recording.
        /// </summary>
        public bool? RecordingChb
        {
            get { return Recording; }
            set {
                Recording = value.GetValueOrDefault();

                OnPropertyChanged("RecordingChb");
                OnPropertyChanged("ItemBkColor");
                OnPropertyChanged("LinkImage");
            }
        }
        private static string MonthString(int m)
        {
            return Months[m];
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the element's layout space.
        /// </summary>
        public System.Windows.Visibility CurrentOrFutureVisibility { get { if (HasRecorded == false) return System.Windows.Visibility.Visible; return System.Windows.Visibility.Hidden; } }
        public System.Windows.Visibility HasRecordedVisibility { get { if (HasRecorded) return System.Windows.Visibility.Visible; return System.Windows.Visibility.Hidden; } }


        /// <summary>
        /// The images are loaded once from relative resource URIs and shared by every event.
        /// </summary>
        private static readonly System.Windows.Media.Imaging.BitmapImage LINKED = new System.Windows.Media.Imaging.BitmapImage(new Uri("/resource/linked_small.png", UriKind.Relative));
        private static readonly System.Windows.Media.Imaging.BitmapImage UNLINKED = new  System.Windows.Media.Imaging.BitmapImage(new Uri("/resource/unlinked_small.png", UriKind.Relative));

        public object LinkImage { get {
                if (InOverride == false)
                    return LINKED;
                else
                    return UNLINKED;
            } }

        /// <summary>
        /// The item is shown red only when it is set to record and has not yet recorded; otherwise
        /// it is grey.
        /// </summary>
        public string ItemBkColor { get
            {
                if (HasRecorded)
                    return "SlateGray";
                else
                {
                    if (Recording == false)
                        return "SlateGray";
                    else
                        return "Tomato";
                }
            }
        }
        #endregion
        /// <summary>
        /// The filters are pipe-separated lists, and null lists are treated as empty. If the
        /// keyword list holds nothing but pipes or whitespace, recording is off even for online or
        /// category-matched events. Otherwise the event records when it is online, a category
        /// matches or a keyword matches, unless a negative keyword matches. For example, keyword
        /// "standup" with negative "cancel" records "Daily Standup" but not "Cancelled Standup".
        /// </summary>
        public void SetMasterRecord(string category_filters, string keyword_filters, string negative_filters)
        {
            if (category_filters == null) category_filters = "";
            if (keyword_filters == null) keyword_filters = "";
            if (negative_filters == null) negative_filters = "";
            CategoryMatch = GetCategoryMatch( category_filters.Split('|'));
            if (keyword_filters.Replace("|", "").Trim() == "")
                MasterRecording = false;
            else  
                MasterRecording = (IsOnline || (string.IsNullOrEmpty( CategoryMatch) == false ) || KeywordMatch(keyword_filters.Split('|'))) && !KeywordMatch(negative_filters.Split('|'));
            // Resetting Recording discards any user override, and no change notification is raised
            // here.
            Recording = MasterRecording; 
        }
        /// <summary>
        /// This returns the first filter, in filter order, that exactly equals a category, or null
        /// if none matches.
        /// </summary>
        string GetCategoryMatch(string[] filters)
        {
            var matches = filters.Intersect(Categories);
            return matches.FirstOrDefault();
        }
        /// <summary>
        /// The match is a case-insensitive substring search against Title and then Location. Empty
        /// keywords are skipped, so a trailing pipe cannot match everything.
        /// </summary>
        bool KeywordMatch(string[] keywords)
        {
            if (Title != null)
            {
                string s = keywords.Where(k => !string.IsNullOrEmpty(k) && Title.ToLower().Contains(k.ToLower())).FirstOrDefault();
                if (s != null) return true;
            }
            if (this.Location != null)
            {
                string s = keywords.Where(k => !string.IsNullOrEmpty(k) && Location.ToLower().Contains(k.ToLower())).FirstOrDefault();
                if (s != null) return true;
            }
            return false;
        }

        /// <summary>
        /// A negative value shortens the end.
        /// </summary>
        public void Extend(int minutes)
        {
            this.ScheduledEnd += new TimeSpan(0, minutes, 0);
        }

        /// <summary>
        /// The lead time is in seconds. With an end at 11:00 and a lead of 120, this is true from
        /// 10:58:00 until 11:00. Ad-hoc events are excluded because their end is DateTime.MaxValue.
        /// </summary>
        public bool InExtendWindow(int extend_lead_time)
        {
            //assume we've already reloaded cfg
            if (extend_lead_time < 5) return false;
            if (PassedEndTime==true) return false;
            if (this.AdHocRecording) return false;
            if (this.Stopped) return false;
            DateTime dueTime = this.ScheduledEnd - new TimeSpan(0, 0, extend_lead_time);
            return DateTime.Now >= dueTime;
        }

        /// <summary>
        /// Recording is written directly and then again through RecordingChb so that bound views
        /// receive the change notifications.
        /// </summary>
        public void SetRecord(bool on)
        {
            Recording = on;
            RecordingChb = on;
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Other days render as, for example, "Tue 5 March 10:00 - 11:00", with the times in the
        /// current culture's short format.
        /// </summary>
        public string DisplayTime
        {
            get
            {
                if (ScheduledStart.Date == DateTime.Today)
                    return string.Format("Today {0} - {1}",StartTimeFmt, EndTimeFmt); 
                else
                    return string.Format("{0} {1} {2} {3} - {4}", ScheduledStart.DayOfWeek.ToString().Substring(0,3), ScheduledStart.Day, Months[ScheduledStart.Month - 1], StartTimeFmt, EndTimeFmt); 
            }
        }
        private string Fmt(DateTime dt)
        {
            return dt.ToShortTimeString();
        }
        public string StartTimeFmt
        {
            get { return Fmt(ScheduledStart); }
        }
        public string EndTimeFmt
        {
            get { return Fmt(ScheduledEnd); }
        }

        public bool HasNotifiedToast { get; set; }

        public bool Stopped { get; private set; }
        public bool Trash { get; private set; }


        /// <summary>
        /// Only the actual start is recorded here; Stopped is not cleared, and that happens in
        /// Resume.
        /// </summary>
        public void Start()
        {
            this.ActualStartTime = System.DateTime.Now;
        }
        /// <summary>
        /// Setting Stopped makes IsCurrent and InExtendWindow return false from then on.
        /// </summary>
        public void Stop(DateTime? when=null)
        {
            this.ActualStopTime = when ?? System.DateTime.Now;
            Stopped = true;
        }
        public void Trashed(bool isTrash)
        {
            Trash = isTrash;
        }

        /// <summary>
        /// This is true once ScheduledEnd falls within numSeconds of now, and false after the end
        /// has passed.
        /// </summary>
        public bool StopsIn(int numSeconds)
        {
            if (PassedEndTime == true) return false;
            //find out if in (<= 10 seconds time from now) we're at least [00:01:00] before the end time
            DateTime dt = this.ScheduledEnd;
            return DateTime.Now + new TimeSpan(0, 0, numSeconds) >= dt;
        }

        /// <summary>
        /// With a start at 10:00, a lead of 30 and numSeconds of 10, this is true from 09:59:20
        /// until 09:59:30. After that, PassedStartTime makes it false.
        /// </summary>
        public bool StartsIn(int numSeconds, int startleadtime)
        {
            if (PassedStartTime(startleadtime) == true) return false;
            DateTime dt = this.ScheduledStart - new TimeSpan(0, 0, startleadtime);
            return DateTime.Now + new TimeSpan(0, 0, numSeconds) >= dt;
        }

        /// <summary>
        /// The rounded seconds are split into hours, minutes and seconds, so 3725 gives 01:02:05.
        /// Hours are not wrapped at 24, and the result is 00:00:00 after the end.
        /// </summary>
        public string TimeRemainingFormatted()
        {
            long time_remaining_secs = 0;
            if (PassedEndTime == false)
                time_remaining_secs = Convert.ToInt64((this.ScheduledEnd - DateTime.Now).TotalSeconds);
            long hours = time_remaining_secs / 3600;
            time_remaining_secs -= hours * 3600;
            long mins = time_remaining_secs / 60;
            time_remaining_secs -= mins * 60;

            return string.Format("{0:00}:{1:00}:{2:00}", hours, mins, time_remaining_secs);
        }
        public string TimeRemainingListView { get {
                return string.Format("{0} mins remaining", MinsRemaining);
            } }

        /// <summary>
        /// Convert.ToInt64 rounds rather than truncates: 89 seconds gives 1, and 100 seconds gives
        /// 2. A long holds the minutes to an ad-hoc recording's end at MaxValue.
        /// </summary>
        public long MinsRemaining
        {
            get
            {
                if (PassedEndTime == false)
                    return Convert.ToInt64((this.ScheduledEnd - DateTime.Now).TotalMinutes);
                return 0;
            }
        }

        public int SecondsRemaining
        {
            get
            {
                if (PassedEndTime == false)
                    return Convert.ToInt32((this.ScheduledEnd - DateTime.Now).TotalSeconds);
                return 0;
            }
        }

        public string EndTimeInformation()
        {
            // Returns before reading MinsRemaining, since an ad-hoc recording has no real end.
            if (this.AdHocRecording) return "";
            long mins = MinsRemaining;
            // Because MinsRemaining rounds, up to roughly 89 seconds can report 1 minute. This
            // branch shows seconds instead, for example "(89 secs)".
            if (mins <= 1) return string.Format("Ending at {0} ({1} secs)", ScheduledEnd.ToShortTimeString(), SecondsRemaining);
            return string.Format("Ending at {0} ({1} mins)", ScheduledEnd.ToShortTimeString(), mins);
        }

        /// <summary>
        /// The elapsed time is measured from ActualStartTime, so it is only meaningful after Start.
        /// </summary>
        TimeSpan AbsElapsed { get  {  return System.DateTime.Now - this.ActualStartTime;  }  }
        /// <summary>
        /// Only the Hours, Minutes and Seconds components are printed, so whole days are not
        /// included.
        /// </summary>
        public string AbsoluteTimeElapsedFormatted()
        {
            TimeSpan t = AbsElapsed;
            return string.Format("{0:00}:{1:00}:{2:00}", t.Hours, t.Minutes, t.Seconds);

        }
        /// <summary>
        /// Entries are joined with commas and no spaces, and an empty list gives "".
        /// </summary>
        public string AttendeesCSV()
        {
            string s = "";
            foreach (string each in Attendees)
            {
                if (string.IsNullOrEmpty(s) == false) s += ",";
                s += each;
            }
            return s;
        }
        public int Part { get; private set;  }
        private void IncPart()
        {
            Part++;
        }
        /// <summary>
        /// Nothing happens once the scheduled end has passed. Otherwise the start moves to now and
        /// Part increments, so Title changes. HasRecorded and Stopped are cleared so IsCurrent can
        /// become true again. ActualStartTime is not reset here; Start does that.
        /// </summary>
        public void Resume()
        {
            if (this.PassedEndTime == false)
            {
                this.ScheduledStart = System.DateTime.Now;
                IncPart();
                this.HasRecorded = false;
                this.Stopped = false;
            }
        }

        /// <summary>
        /// Spaces become hyphens and the characters : ? | &lt; &gt; " \ / * become dots. For
        /// example, "Q3 Review: Plan" becomes "Q3-Review.-Plan-" followed by Global.DateTimeSuffix.
        /// </summary>
        public string GenerateFilename()
        {
            string fn = this.Title;
            if (string.IsNullOrEmpty(fn)) fn = "UNTITLED";
            fn = fn.Trim().Replace(" ", "-");
            fn = fn.Replace(":", ".").Replace("?", ".").Replace("|", ".").Replace("<", ".").Replace(">", ".").Replace("\"", ".").Replace("\\", ".").Replace("/", ".").Replace("*", ".");
            return string.Format("{0}-{1}", fn, Global.DateTimeSuffix);
        }
    }
}
