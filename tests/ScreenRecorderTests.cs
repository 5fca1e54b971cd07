/*
 * Exercises the screen-recorder helper process through Win32RecIPC and ProcessProxy: starting it
 * or attaching to one already running, reading its version and selection messages, recording clips
 * and closing it. It also tests the ProcessList that builds the capture picker. xUnit builds a new
 * instance for each test, so the constructor points MynaGlobal.InstallDirectory at stubs/Win32Rec
 * every time, and Dispose closes any helper a test left open. Every wait on a callback or message
 * is bounded by Wait, so a silent helper fails the test instead of hanging it. ProcessList tests
 * pass a lister over an in-memory list and need no real windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using MynaDataCommon;
using MynaRecorder.Recording;
using MynaRecorder.ScreenRecorder;
using Xunit;

namespace MynaRecorder.Tests
{
    /// <summary>
    /// Runs against the stand-in helper in stubs/Win32Rec.
    /// </summary>
    public class ScreenRecorderTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait on a helper callback or message; when it runs out, the
        /// assertion around the wait fails.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        public ScreenRecorderTests()
        {
            MynaGlobal.Log = LogManager.GetLogger("tests");
            // Reset in every test because AMissingHelperLeavesNoProxy points this global at an
            // empty folder.
            MynaGlobal.InstallDirectory = Path.Combine(Repo.Root, "stubs", "Win32Rec");
        }

        public void Dispose()
        {
            // Closes whatever helper a test left running, including when an assertion failed
            // partway through.
            Win32RecIPC.CloseRecorderAysnc();
        }

        /// <summary>
        /// Starts the helper, or attaches to the process with the given pid, and blocks until the
        /// callback hands over its proxy; the test fails if the callback doesn't come within Wait.
        /// </summary>
        static ProcessProxy StartHelper(int? pid = null)
        {
            ProcessProxy proxy = null;
            var called = new ManualResetEventSlim();
            Win32RecIPC.StartRecorderAysnc(null, pp => { proxy = pp; called.Set(); }, pid);
            Assert.True(called.Wait(Wait), "no callback from StartRecorderAysnc");
            return proxy;
        }

        /// <summary>
        /// Gives the process up to 10 seconds to end. GetProcessById throws ArgumentException when
        /// no process has that id, and that counts as already exited.
        /// </summary>
        static void AssertExits(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                    Assert.True(p.WaitForExit(10000), "helper still running");
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        [Fact]
        public void StartedHelperRecordsAClipAsLongAsTheRecordingAndExitsOnClose()
        {
            string version = null;
            var versionSeen = new ManualResetEventSlim();
            ProcessProxy proxy = null;
            var called = new ManualResetEventSlim();
            Win32RecIPC.StartRecorderAysnc(null, pp =>
            {
                // As VideoManager does: subscribed in the callback, before any message is read.
                pp.OnVersionInfo += v => { version = v; versionSeen.Set(); };
                proxy = pp;
                called.Set();
            }, null);
            Assert.True(called.Wait(Wait));
            // The proxy passed to the callback must be the one Win32RecIPC keeps as current.
            Assert.Same(proxy, Win32RecIPC.GetProxy());
            Assert.True(versionSeen.Wait(Wait));
            Assert.False(string.IsNullOrEmpty(version));

            DateTime start = default(DateTime), stop = default(DateTime);
            var started = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            proxy.OnStartRecording += t => { start = t; started.Set(); };
            proxy.OnStopRecording += t => { stop = t; stopped.Set(); };
            string clip = Path.Combine(CalendarTests.NewFolder(), "clip0.mp4");

            proxy.StartRecording(clip);
            Assert.True(started.Wait(Wait));
            // Records for about 1.5 seconds, so the span between the start and stop times reported
            // by the helper should fall between 1.4 and 5 seconds.
            Thread.Sleep(1500);
            proxy.StopRecording();
            Assert.True(stopped.Wait(Wait));

            Assert.True(File.Exists(clip));
            double recorded = (stop - start).TotalSeconds;
            Assert.InRange(recorded, 1.4, 5);
            // The file's probed duration must match the reported span to within half a second; a
            // span of 1.6 seconds accepts 1.1 to 2.1 seconds.
            Assert.InRange(Repo.Seconds(Repo.Probe(clip, "format=duration")), recorded - 0.5, recorded + 0.5);

            // The pid is read before closing because closing clears the current proxy, as the next
            // assertion checks.
            int pid = proxy.Pid;
            Win32RecIPC.CloseRecorderAysnc();
            Assert.Null(Win32RecIPC.GetProxy());
            AssertExits(pid);
        }

        [Fact]
        public void TheClipRunningWhenTheRecordingEndsJoinsTheClips()
        {
            // RecordingManager's constructor needs WPF and Windows Forms: made bare, with what
            // VideoManager reads.
            var rm = (RecordingManager)RuntimeHelpers.GetUninitializedObject(typeof(RecordingManager));
            typeof(RecordingManager).GetProperty("log").SetValue(rm, LogManager.GetLogger("tests"));
            typeof(RecordingManager).GetProperty("WorkingPath").SetValue(rm, CalendarTests.NewFolder());
            // The event list is a private field, so it needs non-public instance binding flags.
            typeof(RecordingManager).GetField("_events", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rm, new List<RecordingEvent>());
            var ready = new ManualResetEventSlim();
            // The callback fires once the helper is up, and no recording starts before it.
            var vm = new VideoManager(rm, "wav", pp => ready.Set());
            Assert.True(ready.Wait(Wait));

            for (int i = 0; i < 2; i++)
            {
                vm.StartRecording();
                vm.StopRecording();
                // Each start/stop pair must add exactly one clip before the next pair starts; pass
                // 0 waits for one clip and pass 1 for two.
                Assert.True(SpinWait.SpinUntil(() => vm.NumClips == i + 1, Wait));
            }
            vm.StartRecording();
            // The third clip is started but never stopped. EndRecording alone must finish it: the
            // count of 3 and the third file are asserted without any wait.
            vm.EndRecording();

            Assert.Equal(3, vm.NumClips);
            Assert.True(File.Exists(vm.Clips[2].RawClipPathMp4));
        }

        [Fact]
        public void ChoosingAMonitorOrWindowIsReportedAsASelection()
        {
            ProcessProxy proxy = StartHelper();
            var names = new List<string>();
            // A semaphore counts each selection message once, so the two waits below consume one
            // release each.
            var seen = new SemaphoreSlim(0);
            // The list is locked because the handler may run off the test thread.
            proxy.OnSelectionChange += name => { lock (names) names.Add(name); seen.Release(); };

            proxy.SetCaptureItemFromMonitor(1);
            Assert.True(seen.Wait(Wait));
            proxy.SetCaptureItemFromHwnd(new IntPtr(4242));
            Assert.True(seen.Wait(Wait));

            Assert.Equal(2, names.Count);
            Assert.All(names, n => Assert.False(string.IsNullOrEmpty(n)));
            // Monitor and window selections must be reported under different names.
            Assert.NotEqual(names[0], names[1]);
        }

        [Fact]
        public void AttachesToAHelperAlreadyRunning()
        {
            // Launched directly rather than through Win32RecIPC, so StartHelper's pid argument
            // attaches to this process instead of starting another one.
            using (var helper = Process.Start(new ProcessStartInfo(Path.Combine(MynaGlobal.InstallDirectory, ProcessProxy.RecorderAppExeName))
                { UseShellExecute = false }))
            {
                ProcessProxy proxy = StartHelper(helper.Id);

                Assert.Equal(helper.Id, proxy.Pid);
                var seen = new ManualResetEventSlim();
                proxy.OnSelectionChange += name => seen.Set();
                // A selection report after Restore shows that messages flow from a helper the
                // proxy did not start.
                proxy.Restore();
                Assert.True(seen.Wait(Wait));

                Win32RecIPC.CloseRecorderAysnc();
                // Closing through Win32RecIPC must also end a helper that it only attached to.
                Assert.True(helper.WaitForExit(10000));
            }
        }

        [Fact]
        public void AMissingHelperLeavesNoProxy()
        {
            // An empty folder, so no helper executable is found.
            MynaGlobal.InstallDirectory = CalendarTests.NewFolder();
            bool called = false;

            // The returned task still completes within Wait, but it never calls back and leaves no
            // current proxy.
            Assert.True(Win32RecIPC.StartRecorderAysnc(null, pp => called = true, null).Wait(Wait));

            Assert.False(called);
            Assert.Null(Win32RecIPC.GetProxy());
        }

        /// <summary>
        /// Lists the given windows as if running, read again at each listing.
        /// </summary>
        static ProcessList.WindowLister Windows(List<ProcessInfo> running)
        {
            // ProcessList supplies the name test; only windows whose process name passes it are
            // returned.
            return matches => running.Where(w => matches(w.ProcessName)).ToList();
        }

        [Fact]
        public void ProcessListHasPickerMonitorsAndMatchingWindowsAndKeepsTheSelection()
        {
            var teams = ProcessInfo.Window(100, "ms-teams", "Weekly review", new IntPtr(1));
            var zoom = ProcessInfo.Window(200, "Zoom", "", new IntPtr(2));
            var notepad = ProcessInfo.Window(300, "notepad", "notes", new IntPtr(3));
            var running = new List<ProcessInfo> { teams, zoom, notepad };

            // With this name list, the first two windows match and notepad doesn't, so padding,
            // letter case and a trailing ".exe" don't prevent a match. The 2 gives two monitor
            // entries, and the starting pid of -2 selects the picker.
            var list = new ProcessList(" teams ; ZOOM.exe;", 2, -2, Windows(running));

            // The picker entry (PID -2) comes first, then one PID -1 entry per monitor with
            // indexes 0 and 1, then the matching windows, which carry monitor index -1.
            Assert.Equal(new[] { -2, -1, -1, 100, 200 }, list.Entries.Select(e => e.PID));
            Assert.Equal(new[] { -1, 0, 1, -1, -1 }, list.Entries.Select(e => e.MonitorIndex));
            Assert.True(list.GetSelected.IsManualSelect);
            Assert.Single(list.Entries, e => e.IsSelected);

            list.SetSelected(-1, 1);
            Assert.True(list.GetSelected.IsCaptureFromMonitor);
            Assert.Equal(1, list.GetSelected.MonitorIndex);
            // A pid and monitor pair that matches no entry leaves the selection unchanged.
            list.SetSelected(999, -1);
            Assert.Equal(1, list.GetSelected.MonitorIndex);

            list.SetSelected(200, -1);
            running.Remove(teams);
            list.Refresh();
            // Refresh rebuilds the entries from the lister. The selected window survives the
            // removal of another window and keeps its HWND.
            Assert.Equal(new[] { -2, -1, -1, 200 }, list.Entries.Select(e => e.PID));
            Assert.Equal(200, list.GetSelected.PID);
            Assert.Equal(new IntPtr(2), list.GetSelected.HWND);

            running.Remove(zoom);
            list.Refresh();
            // Once the selected window itself is gone, the selection falls back to the picker, and
            // exactly one entry is still selected.
            Assert.True(list.GetSelected.IsManualSelect);
            Assert.Single(list.Entries, e => e.IsSelected);
        }

        [Fact]
        public void ProcessListStartsOnTheEntryWithTheGivenPid()
        {
            var teams = new List<ProcessInfo> { ProcessInfo.Window(100, "Teams", "call", new IntPtr(1)) };

            // The starting pid picks the first selection: a listed pid selects that window, -1
            // selects monitor 0, and an unknown pid selects the picker. An empty name list shows
            // no windows.
            Assert.Equal(100, new ProcessList("Teams", 1, 100, Windows(teams)).GetSelected.PID);
            Assert.Equal(0, new ProcessList("Teams", 1, -1, Windows(teams)).GetSelected.MonitorIndex);
            Assert.True(new ProcessList("Teams", 1, 555, Windows(teams)).GetSelected.IsManualSelect);
            Assert.Equal(new[] { -2, -1 }, new ProcessList("", 1, -2, Windows(teams)).Entries.Select(e => e.PID));
        }
    }
}
