/*
 * xUnit tests for the Google-provider Calendar from Calendar.Factory and for CalendarEvent, run
 * one at a time because of the assembly-level CollectionBehavior. Each test gets a fresh temp
 * folder from NewFolder. Event builds events whose start and end are minutes relative to
 * DateTime.Now, so every case depends on the clock at run time. Prefs sets the three filter
 * strings that decide at Insert whether an event records.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using MynaData;
using MynaDataCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MynaRecorder.Tests
{
    public class CalendarTests
    {
        static readonly ILog Log = LogManager.GetLogger("tests");

        internal static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "myna-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static CalendarEvent Event(string id, string title, int startMins, int endMins)
        {
            return new CalendarEvent("me@example.org", title, id, "en")
            {
                ScheduledStart = DateTime.Now.AddMinutes(startMins),
                ScheduledEnd = DateTime.Now.AddMinutes(endMins),
            };
        }

        static UserPrefs Prefs(string categories, string keywords, string negatives)
        {
            var up = new UserPrefs
            {
                CalendarEventCategoryFilters = categories,
                CalendarEventKeywordFilters = keywords,
                CalendarEventNegativeFilters = negatives
            };
            return up;
        }

        static ICalendar NewCalendar(string folder, UserPrefs up)
        {
            return Calendar.Factory(ICalendarDataSource.DataProvider.Google, Log, folder, up);
        }

        [Fact]
        public void InsertDecidesWhatToRecordFromTheFilters()
        {
            // Filters separate alternatives with '|': category Client, keywords standup or review,
            // and private as a negative.
            var cal = NewCalendar(NewFolder(), Prefs("Client", "standup|review", "private"));
            var category = Event("1", "Lunch", 10, 40);
            category.AddCategory("Client");
            var keyword = Event("2", "Weekly Review", 10, 40);
            var vetoed = Event("3", "Private review", 10, 40);
            var online = Event("4", "Catch up", 10, 40);
            online.IsOnline = true;
            var plain = Event("5", "Dentist", 10, 40);
            var past = Event("6", "Standup", -40, -10);

            foreach (var e in new[] { category, keyword, vetoed, online, plain, past })
                cal.Insert(e);

            // Six are inserted but five are kept, because Insert drops the event that already
            // ended 10 minutes ago.
            Assert.Equal(5, cal.Count);
            Assert.DoesNotContain(past, cal.Data);
            Assert.True(category.Recording);
            Assert.Equal("Client", category.CategoryMatch);
            Assert.True(keyword.Recording);
            // The negative filter beats the review keyword that also matches this title.
            Assert.False(vetoed.Recording);
            // An online event records without matching any filter, while one with no match and not
            // online does not.
            Assert.True(online.Recording);
            Assert.False(plain.Recording);
        }

        [Fact]
        public void EmptyKeywordFiltersRecordNothing()
        {
            // A keyword filter made only of '|' holds no keywords, and the test expects that to
            // stop recording even for a matching category and an online event.
            var cal = NewCalendar(NewFolder(), Prefs("Client", "|", ""));
            var e = Event("1", "Client call", 10, 40);
            e.AddCategory("Client");
            e.IsOnline = true;
            cal.Insert(e);
            Assert.False(e.Recording);
        }

        [Fact]
        public void OverridesAndRecordedFlagsSurviveIntoANewCalendar()
        {
            var folder = NewFolder();
            var up = Prefs("", "review", "");
            var first = NewCalendar(folder, up);
            var a = Event("A", "Review A", 10, 40);
            var b = Event("B", "Review B", 10, 40);
            var c = Event("C", "Review C", 10, 40);
            first.Insert(a); first.Insert(b); first.Insert(c);
            first.SetMeetingOverride(a, false);
            first.FlagAsRecorded(b);
            first.SetMeetingOverride(c, false);
            first.ClearMeetingOverride(c);

            // Same folder, new Calendar: the flags set on the first calendar must be read back
            // from that folder.
            var second = NewCalendar(folder, up);
            var a2 = Event("A", "Review A", 10, 40);
            var b2 = Event("B", "Review B", 10, 40);
            var c2 = Event("C", "Review C", 10, 40);
            second.Insert(a2); second.Insert(b2); second.Insert(c2);

            // A keeps its false override, B keeps HasRecorded and still records, and C's cleared
            // override leaves no entry, so its keyword decides again.
            Assert.False(a2.Recording);
            Assert.True(a2.InOverride);
            Assert.False(second.MeetingOverride(a2));
            Assert.True(b2.HasRecorded);
            Assert.True(b2.Recording);
            Assert.Null(second.MeetingOverride(c2));
            Assert.True(c2.Recording);
        }

        [Fact]
        public void NextOrCurrentEventSkipsStoppedRecordedAndUnrecordedEvents()
        {
            var cal = NewCalendar(NewFolder(), Prefs("", "review", ""));
            var stopped = Event("1", "Review one", -5, 30);
            var notRecording = Event("2", "Lunch", 0, 30);
            var recorded = Event("3", "Review three", 5, 30);
            var next = Event("4", "Review four", 10, 30);
            foreach (var e in new[] { stopped, notRecording, recorded, next })
                cal.Insert(e);
            stopped.Stop();
            recorded.HasRecorded = true;

            // By default the stopped, the not-recording and the already-recorded events are
            // skipped, leaving next; passing true also accepts notRecording, which starts at 0
            // minutes.
            Assert.Same(next, cal.NextOrCurrentEvent());
            Assert.Same(notRecording, cal.NextOrCurrentEvent(true));

            // With next ended a minute ago nothing qualifies, and RemoveExpiredEvents then drops
            // only next.
            next.ScheduledEnd = DateTime.Now.AddMinutes(-1);
            Assert.Null(cal.NextOrCurrentEvent());
            cal.RemoveExpiredEvents();
            Assert.Equal(new[] { stopped, notRecording, recorded }, cal.Data.ToArray());
        }

        [Fact]
        public void ResumeStartsANewPartWithItsOwnTitleAndFilename()
        {
            var e = Event("1", "Q3 Review: Plan?", -10, 30);
            e.Stop();
            Assert.False(e.IsCurrent(0));

            e.Resume();

            Assert.Equal("Q3 Review: Plan?.Pt1", e.Title);
            Assert.True(e.IsCurrent(0));
            // Spaces become '-' and ':', '?' and quotes become '.', so "Q3 Review: Plan?.Pt1"
            // gives "Q3-Review.-Plan..Pt1-"; a null title gives UNTITLED.
            Assert.StartsWith("Q3-Review.-Plan..Pt1-", e.GenerateFilename());
            Assert.StartsWith("UNTITLED-", Event("2", null, 0, 10).GenerateFilename());
            Assert.StartsWith("The-.Plan.-", Event("4", "The \"Plan\"", 0, 10).GenerateFilename());

            // Resuming an event whose end has passed adds no part, so the title stays Done.
            var over = Event("3", "Done", -30, -1);
            over.Resume();
            Assert.Equal("Done", over.Title);
        }

        [Fact]
        public void ExtendWindowAndTimeLeftFollowTheScheduledEnd()
        {
            var e = Event("1", "Review", -30, 1);
            // With about 60 seconds left, the event is inside a 120-second window but not a 4- or
            // 30-second one.
            Assert.True(e.InExtendWindow(120));
            Assert.False(e.InExtendWindow(4));
            Assert.False(e.InExtendWindow(30));
            Assert.StartsWith("Ending at", e.EndTimeInformation());
            Assert.Contains("secs", e.EndTimeInformation());

            // Extend is in minutes: 1 + 60 = 61 minutes, shown as 01:00:xx, which is within 3700
            // seconds but not within 60.
            e.Extend(60);
            Assert.False(e.InExtendWindow(120));
            Assert.Equal("01:0", e.TimeRemainingFormatted().Substring(0, 4));
            Assert.True(e.StopsIn(3700));
            Assert.False(e.StopsIn(60));

            e.Stop();
            Assert.False(e.InExtendWindow(7200));
            e.Extend(-200);
            // A stopped event offers no extension, and an extension of -200 minutes shows 00:00:00
            // rather than a negative time.
            Assert.Equal("00:00:00", e.TimeRemainingFormatted());

            // An ad-hoc recording's end.
            var open = Event("2", "Ad-hoc", -1, 0);
            // DateTime.MaxValue leaves so long that the formatted time exceeds eight characters
            // and MinsRemaining exceeds int.MaxValue.
            open.ScheduledEnd = DateTime.MaxValue;
            Assert.True(open.TimeRemainingFormatted().Length > 8);
            Assert.True(open.MinsRemaining > int.MaxValue);
            Assert.EndsWith(" mins remaining", open.TimeRemainingListView);
        }
    }
}
