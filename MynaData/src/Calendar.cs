/*
 * Holds one provider's list of calendar events and decides, as each event is inserted, whether it
 * is kept and whether it should be recorded. Factory picks the subclass for a provider, and each
 * subclass only fixes its Source and name. The constructor opens a MeetingAudit keyed by Source.
 * AddToCollecion reads that audit and the user's filter preferences for every inserted event, and
 * the flag and override methods later write back to the same audit.
 */
using System;
using System.Collections.ObjectModel;
using MynaDataCommon;
using log4net;

namespace MynaData
{
    public abstract class Calendar : ICalendar
    {
        /// <summary>
        /// Static, so it is shared by every Calendar; each constructor replaces it, and the logger
        /// of the calendar built last is the one all instances write to.
        /// </summary>
        private static ILog log;

        public abstract ICalendarDataSource.DataProvider Source { get; }

        private readonly MeetingAudit _auditor;
        private readonly UserPrefs UserPreferences;

        /// <summary>
        /// Chooses the subclass from the provider value; a value matched by no case leaves the
        /// result null, and DataSourceFactory stores that null in args.Cal.
        /// </summary>
        internal static ICalendar Factory(ICalendarDataSource.DataProvider ds, ILog logger, string appDataPath, UserPrefs up)
        {
            ICalendar cal = null;

            switch (ds)
            {
                case ICalendarDataSource.DataProvider.Null:
                    cal = NullCalendar.Factory(logger, appDataPath, up);
                    break;
                case ICalendarDataSource.DataProvider.Exchange:
                    cal = ExchangeCalendar.Factory(logger, appDataPath, up);
                    break;
                case ICalendarDataSource.DataProvider.Google:
                    cal = GoogleCalendar.Factory(logger, appDataPath, up);
                    break;   
                case ICalendarDataSource.DataProvider.Outlook:
                    cal = OutlookCalendar.Factory(logger, appDataPath, up);
                    break;
            }

            return cal;
        }


        // CalendarEvent List - maintain everything for now, sort out expired and sorted later
        private ObservableCollection<CalendarEvent> CalEvents { get; set; } = new ObservableCollection<CalendarEvent>();

        /// <summary>
        /// MeetingAudit.Factory reads Source on this object while the base constructor is still
        /// running, so a subclass Source must not depend on its own fields; each one shown returns
        /// a constant.
        /// </summary>
        protected Calendar(ILog logger, string appDataPath, UserPrefs up)
        {
            log = logger;
            UserPreferences = up;
            _auditor = MeetingAudit.Factory(this, appDataPath);
        }

        // Methods =====================================================================================
        public ObservableCollection<CalendarEvent> Data => CalEvents;

        public Exception LoadException { get; set; }

        //Clears all data from current list of calendar events
        public void Clear()
        {
            CalEvents.Clear();
        }

        //Inserts a single calendar event in the list of events
        public void Insert(CalendarEvent e)
        {
            if (e != null)
            {
                AddToCollecion(e);
            }
        }

        public void Sort()
        {

        }

        public virtual String DisplayName()
        {
            // Subclasses can override this to return something like
            // "Google" or "Outlook" when the MyNA window is narrow and 
            // there's not much room to display "Calendar"
            return $"{this} Calendar";
        }

        public int Count => CalEvents.Count;

        // INTERNAL METHODS =====================================================================================

        /* 
            Verify a calendar event is legit.  Discard if
                1.  In the past
         */
        private void AddToCollecion(CalendarEvent evt)
        {
            // An event already past its end is never stored, so NextOrCurrentEvent cannot return
            // it and Count does not include it.
            if (evt.PassedEndTime)
            {
                log.Debug($"Filtering event: already passed end time '{evt.Title}'");
                return; // skip events that already passed end time
            }

            // A recording finished in an earlier run is kept in the audit file, so a reloaded
            // event gets its HasRecorded flag back.
            if (_auditor.HasRecorded(evt))
            {
                evt.HasRecorded = true;
                log.Debug($"Setting attribute HasRecorded on event: '{evt.Title}'");
            }

            // The filters are applied first, and the stored override, if there is one, is applied
            // after them.
            evt.SetMasterRecord(UserPreferences.CalendarEventCategoryFilters,
                                UserPreferences.CalendarEventKeywordFilters,
                                UserPreferences.CalendarEventNegativeFilters);

            var meeting_state = _auditor.Lookup(evt);
            // Only an override that has a value is applied; an entry that exists just to mark a
            // finished recording has a null override and leaves the filter result alone.
            if (meeting_state != null && meeting_state.OverrideRecordingStatus.HasValue)
                evt.SetRecord(meeting_state.OverrideRecordingStatus.Value);

            CalEvents.Add(evt);
        }

        // Find the first CalendarEvent not marked as stopped and does not pass the end time.

        public CalendarEvent NextOrCurrentEvent(bool isALL = false)
        {
            // Scans in insertion order and returns the first match. With isALL the event must be
            // unexpired, not stopped and not yet recorded; without it, the event must also have
            // Recording set. Returns null when nothing qualifies or the list is empty.
            for (int i = 0; i < CalEvents.Count; i++)
            {
                CalendarEvent test = CalEvents[i];

                if (isALL)
                {
                    if (!test.PassedEndTime)
                    {
                        if (!test.Stopped)
                        {
                            if (!test.HasRecorded)
                            {
                                return test;
                            }
                        }
                    }
                }
                else
                {
                    if (!test.PassedEndTime)
                    {
                        if (!test.Stopped)
                        {
                            if (!test.HasRecorded)
                            {
                                if(test.Recording)
                                {
                                    return test;
                                }
                            }
                        }
                    }
                }

            }

            return null;
        }


        public void RemoveExpiredEvents()
        {
            // Walks from the end so a removal does not shift items still to be checked. With
            // expired events at 0 and 1, a forward loop would remove index 0, move the other one
            // down to 0, then test index 1 and miss it.
            for (var i = CalEvents.Count - 1; i >= 0; i--)
            {
                if (CalEvents[i].PassedEndTime)
                    CalEvents.Remove(CalEvents[i]);
            }
        }

        public void OnNotifyUserPrefChange()
        {
            // Regenerate the event.Record bools for all events
            foreach (var evt in CalEvents)
            {
                // Only the filter step of AddToCollecion is repeated here; expired events stay and
                // audit overrides are not reapplied.
                evt.SetMasterRecord(UserPreferences.CalendarEventCategoryFilters,
                                    UserPreferences.CalendarEventKeywordFilters,
                                    UserPreferences.CalendarEventNegativeFilters);
            }

        }

        /// <summary>
        /// The audit saves this to its file, so the flag survives a restart and AddToCollecion
        /// picks it up when the event is loaded again.
        /// </summary>
        public void FlagAsRecorded(CalendarEvent e)
        {
            _auditor.MarkAsRecorded(e);
        }

        public void ClearMeetingOverride(CalendarEvent e)
        {
            _auditor.ClearMeetingOverride(e);
        }

        public bool? MeetingOverride(CalendarEvent e)
        {
            return _auditor.MettingOverride(e);
        }

        public void SetMeetingOverride(CalendarEvent e, bool override_setting)
        {
            _auditor.SetMeetingOverride(e, override_setting);
        }

    }
}
