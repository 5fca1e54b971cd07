/*
 * Persists, for each calendar provider, which meetings have finished recording and which carry a
 * user override of their recording status. MeetingAudit keeps MeetingState entries keyed by the
 * event's CalId and rewrites its whole file with DataContractSerializer after each change. Factory
 * loads the existing file and drops entries more than a day past their end; if loading fails, it
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using MynaDataCommon;

namespace MynaData
{
    // Keeps track of whether an event has been flagged by the record 
    // action already.
    [Serializable]
    internal class MeetingState
    {
        public string CalId;
        public bool? OverrideRecordingStatus;
        public bool RecordingComplete;
        public DateTime EndTime;

        public MeetingState(string calid, bool? override_setting, DateTime endTime)
        {
            CalId = calid;
            OverrideRecordingStatus = override_setting;
            RecordingComplete = false;
            EndTime = endTime;
        }

        /// <summary>
        /// Strictly earlier, so an end exactly at the cutoff is kept.
        /// </summary>
        public bool Expired(DateTime cutoff)
        {
            return EndTime < cutoff;
        }

    }

    [Serializable]
    internal class MeetingAudit
    {
        private string BinFile { get; set; }
        private readonly Dictionary<string, MeetingState> _data = new Dictionary<string, MeetingState>();

        private MeetingAudit(string filename)
        {
            BinFile = filename;
        }

        public static MeetingAudit Factory(ICalendar cal, string appDatapath)
        {
            // With Source Google the name is google.meetingaudit.bin under appDatapath; ToLower
            // applies to the whole combined path, directory included.
            var filename = Path.Combine(appDatapath, $"{cal.Source}.meetingaudit.bin").ToLower();
            return Deserialize(filename) ?? new MeetingAudit(filename);
        }

        private static MeetingAudit Deserialize(string filename)
        {
            // Any failure, including a file that does not exist yet, is swallowed and yields null,
            // so Factory falls back to an empty audit.
            try
            {
                var formatter = new DataContractSerializer(typeof(MeetingAudit));
                MeetingAudit maudit;

                // Read the file as bytes
                using (var readStream = File.Open(filename, FileMode.Open))
                {
                    // Format as a data source container
                    maudit = (MeetingAudit)formatter.ReadObject(readStream);

                    readStream.Flush();
                    readStream.Close();
                }

                if (maudit != null)
                {
                    // BinFile is reset to the path just read, so later saves go back to that file.
                    maudit.BinFile = filename;
                    maudit.Purge();
                }

                return maudit;
            }
            catch
            {
            }

            return null;
        }

        private static void Serialize(MeetingAudit maudit, string filename)
        {
            // File.Create truncates an existing file, so each save replaces the whole audit;
            // exceptions are not caught here and reach the caller of the change method.
            using (Stream stream = File.Create(filename))
            {
                var formatter = new DataContractSerializer(typeof(MeetingAudit));
                formatter.WriteObject(stream, maudit);
                stream.Flush();
                stream.Close();
                stream.Dispose();
            }
        }

        private void Purge()
        {
            // Uses local time. At 10:00 on a Tuesday the cutoff is 10:00 Monday, so a meeting that
            // ended Monday 09:59 is dropped and one that ended at 10:00 stays.
            var now = DateTime.Now;
            var day = new TimeSpan(24, 0, 0);

            // Delete 24 hrs expired meetings
            var d = now - day;
            // Loops over a copy of the keys so entries can be removed inside the loop.
            foreach (var id in new List<string>(_data.Keys))
            {
                if (_data[id].Expired(d))
                    _data.Remove(id);
            }
        }

        private void Save()
        {
            Serialize(this, BinFile);
        }

        private MeetingState Lookup(string calid)
        {
            if (!_data.ContainsKey(calid))
                return null;

            return _data[calid];
        }

        public MeetingState Lookup(CalendarEvent e)
        {
            return Lookup(e.CalId);
        }

        public void ClearMeetingOverride(CalendarEvent e)
        {
            var element = Lookup(e.CalId);
            if (element != null)
            {
                element.OverrideRecordingStatus = null;
                Save();
            }
        }

        public bool? MettingOverride(CalendarEvent e)
        {
            var element = Lookup(e.CalId);

            return element?.OverrideRecordingStatus;

        }

        public void SetMeetingOverride(CalendarEvent e, bool override_setting)
        {
            var element = Lookup(e.CalId);

            // A new entry takes its EndTime from the event's ScheduledEnd; an existing entry keeps
            // its original EndTime and only its override changes.
            if (element == null)
                _data.Add(e.CalId, new MeetingState(e.CalId, override_setting, e.ScheduledEnd));
            else
                element.OverrideRecordingStatus = override_setting;

            Save();
        }

        public void MarkAsRecorded(CalendarEvent e)
        {
            var element = Lookup(e.CalId);

            if (element == null)
            {
                // An entry created here has no override, so AddToCollecion leaves the filter
                // result alone for it.
                element = new MeetingState(e.CalId, null, e.ScheduledEnd);
                _data.Add(e.CalId, element);
            }

            element.RecordingComplete = true;

            Save();
        }

        public bool HasRecorded(CalendarEvent e)
        {
            var element = Lookup(e.CalId);
            return element != null && element.RecordingComplete;
        }

    }
}
