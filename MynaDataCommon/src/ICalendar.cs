using System;
using System.Collections.ObjectModel;
using static MynaDataCommon.ICalendarDataSource;

namespace MynaDataCommon
{
    /// <summary>
    /// Event store shared by the UI and the data sources. Data is observable so views update when
    /// events are inserted or cleared.
    /// </summary>
    public interface ICalendar
    {
        /// <summary>
        /// identify the data source.
        /// </summary>
        DataProvider Source { get; }

        /// <summary>
        /// insert a new calendar event
        /// </summary>
        /// <param name="e"></param>
        void Insert(CalendarEvent e);

        /// <summary>
        /// return the number of events in the store
        /// </summary>
        int Count { get; }

        /// <summary>
        /// delete all the events in the store and reset the data source
        /// </summary>
        void Clear();

        /// <summary>
        /// container that stores all the calendar events
        /// </summary>
        ObservableCollection<CalendarEvent> Data { get; }

        /// <summary>
        /// called on global host meeting option change
        /// </summary>
        void OnNotifyUserPrefChange();

        /// <summary>
        /// remove any expired events the program is tracking that are more than 2 hours old.
        /// </summary>
        void RemoveExpiredEvents();

        /// <summary>
        /// return the calendar event that is current or coming up next.
        /// </summary>
        /// <param name="isAll">if true, query all events, even the ones with 'Busy' state for display.
        /// if false, query all events EXCEPT anything with 'Busy' state, which is busy due to a Teams meeting or presentation.
        /// This avbCheck utility is used by various places, including the one that inserts the chime to wake-up the host device.
        /// </param>
        /// <returns></returns>
        CalendarEvent NextOrCurrentEvent(Boolean isAll = false);

        /// <summary>
        /// display name of the calendar data source
        /// </summary>
        /// <returns></returns>
        String DisplayName();

        /// <summary>
        /// if !null, contains the exception thrown while attempting to load events
        /// </summary>
        Exception LoadException { get; set; }

        /// <summary>
        /// remove the user override for the specified event
        /// </summary>
        /// <param name="e"></param>
        void ClearMeetingOverride(CalendarEvent e);

        /// <summary>
        /// check if the user has overriden the meeting choice for this event.
        /// </summary>
        /// <param name="e"></param>
        /// <returns>null if not set, true for meeting, else false</returns>
        bool? MeetingOverride(CalendarEvent e);

        /// <summary>
        /// the user clicks on the Join button.  Record that event as a meeting.
        /// </summary>
        /// <param name="e"></param>
        void SetMeetingOverride(CalendarEvent e, bool override_setting);

        /// <summary>
        /// called when the user moves a new event into Ready state, causing the program to record and navigate.
        /// </summary>
        /// <param name="e"></param>
        void FlagAsRecorded(CalendarEvent e);
    }
}
