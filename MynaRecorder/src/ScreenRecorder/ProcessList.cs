using MynaRecorder.Recording;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace MynaRecorder.ScreenRecorder
{
    /// <summary>
    /// The targets the screen recorder can capture, in the order the popup lists them: the helper's
    /// own window picker, one entry per monitor, then the main window of each running process whose
    /// name matches a template, sorted by the name shown. Exactly one entry is selected.
    /// Templates come from the capture_processes setting: process names separated by ';', e.g.
    /// "Teams;Zoom;chrome". A process matches when its name contains one of them, ignoring case and
    /// a trailing ".exe", so "Teams" also finds "ms-teams"; an empty setting lists no processes.
    /// </summary>
    class ProcessList
    {
        /// <summary>
        /// Lists the running processes whose name passes nameMatches and that have a main window.
        /// </summary>
        internal delegate IEnumerable<ProcessInfo> WindowLister(Func<string, bool> nameMatches);

        readonly string[] _templates;
        readonly int _monitorCount;
        readonly WindowLister _lister;
        List<ProcessInfo> _entries;

        /// <summary>
        /// pid picks the entry selected at first (-2 the picker, -1 the first monitor); a PID not
        /// in the list selects the picker.
        /// </summary>
        public static ProcessList Build(string templates, Screen[] screens, int pid)
        {
            // Only the number of monitors is read from the Screen objects, so the rest runs
            // without Windows Forms.
            return new ProcessList(templates, screens == null ? 0 : screens.Length, pid, RunningWindows);
        }

        internal ProcessList(string templates, int monitorCount, int pid, WindowLister lister)
        {
            _templates = (templates ?? "")
                .Split(';')
                .Select(t => t.Trim())
                .Select(t => t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? t.Substring(0, t.Length - 4) : t)
                .Where(t => t.Length > 0)
                .ToArray();
            _monitorCount = monitorCount;
            _lister = lister;
            _entries = NewEntries(pid, 0);
        }

        /// <summary>
        /// The entries the popup lists. Refresh replaces the list, so hold on to it only until then.
        /// </summary>
        public IReadOnlyList<ProcessInfo> Entries { get { return _entries; } }

        public ProcessInfo GetSelected { get { return _entries.First(e => e.IsSelected); } }

        /// <summary>
        /// Lists the running processes again. The selection stays when its entry is still there
        /// and falls back to the picker otherwise.
        /// </summary>
        public void Refresh()
        {
            ProcessInfo selected = GetSelected;
            _entries = NewEntries(selected.PID, selected.MonitorIndex);
        }

        /// <summary>
        /// A pid and monitor index not in the list leave the selection as it was.
        /// </summary>
        public void SetSelected(int pid, int monitorIndex)
        {
            ProcessInfo chosen = _entries.FirstOrDefault(e => e.Matches(pid, monitorIndex));
            if (chosen == null)
                return;
            foreach (ProcessInfo e in _entries)
                e.IsSelected = (e == chosen);
        }

        private bool MatchesTemplate(string processName)
        {
            return _templates.Any(t => processName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The new list is complete, selection included, before it replaces the old one.
        /// </summary>
        private List<ProcessInfo> NewEntries(int pid, int monitorIndex)
        {
            var entries = new List<ProcessInfo> { ProcessInfo.ManualSelect() };
            for (int i = 0; i < _monitorCount; i++)
                entries.Add(ProcessInfo.Monitor(i));
            if (_templates.Length > 0)
                entries.AddRange(_lister(MatchesTemplate).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.PID));

            ProcessInfo chosen = entries.FirstOrDefault(e => e.Matches(pid, monitorIndex)) ?? entries[0];
            foreach (ProcessInfo e in entries)
                e.IsSelected = (e == chosen);
            return entries;
        }

        private static IEnumerable<ProcessInfo> RunningWindows(Func<string, bool> nameMatches)
        {
            var found = new List<ProcessInfo>();
            foreach (Process p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        // The name is checked first: finding a main window is the slow part.
                        if (nameMatches(p.ProcessName) && p.MainWindowHandle != IntPtr.Zero)
                            found.Add(ProcessInfo.Window(p.Id, p.ProcessName, p.MainWindowTitle, p.MainWindowHandle));
                    }
                    catch (InvalidOperationException)
                    {
                        // Exited while being listed.
                    }
                    catch (Win32Exception)
                    {
                        // Not readable by this user.
                    }
                }
            }
            return found;
        }
    }
}
