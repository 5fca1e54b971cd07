using System;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// One target the screen recorder can capture: the helper's own window picker (PID -2), a
    /// monitor (PID -1 with its index) or the main window of a running process (its PID and HWND).
    /// </summary>
    class ProcessInfo
    {
        public const int MANUAL_SELECT_PID = -2;
        public const int MONITOR_PID = -1;

        internal ProcessInfo(int pid, string processName, string name, int monitorIndex, IntPtr hwnd)
        {
            PID = pid;
            ProcessName = processName;
            Name = name;
            MonitorIndex = monitorIndex;
            HWND = hwnd;
        }

        internal static ProcessInfo ManualSelect()
        {
            return new ProcessInfo(MANUAL_SELECT_PID, "", "Choose a window", -1, IntPtr.Zero);
        }

        /// <summary>
        /// index is the monitor's position in Screen.AllScreens; the list shows it counted from 1.
        /// </summary>
        internal static ProcessInfo Monitor(int index)
        {
            return new ProcessInfo(MONITOR_PID, "", "Monitor " + (index + 1), index, IntPtr.Zero);
        }

        /// <summary>
        /// Shown as "name - title", or the bare process name when the window has no title.
        /// </summary>
        internal static ProcessInfo Window(int pid, string processName, string title, IntPtr hwnd)
        {
            string name = string.IsNullOrEmpty(title) ? processName : processName + " - " + title;
            return new ProcessInfo(pid, processName, name, -1, hwnd);
        }

        public int PID { get; private set; }
        /// <summary>
        /// Empty for the picker and monitor entries.
        /// </summary>
        public string ProcessName { get; private set; }
        /// <summary>
        /// What the screen-recording popup lists.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Index into Screen.AllScreens for a monitor entry, -1 for the others.
        /// </summary>
        public int MonitorIndex { get; private set; }
        public IntPtr HWND { get; private set; }
        public bool IsManualSelect { get { return PID == MANUAL_SELECT_PID; } }
        public bool IsCaptureFromMonitor { get { return PID == MONITOR_PID; } }
        /// <summary>
        /// Set by the owning ProcessList; exactly one of its entries is selected.
        /// </summary>
        public bool IsSelected { get; internal set; }

        /// <summary>
        /// The monitor index only tells monitor entries apart; other entries match on the PID alone.
        /// </summary>
        internal bool Matches(int pid, int monitorIndex)
        {
            return PID == pid && (!IsCaptureFromMonitor || MonitorIndex == monitorIndex);
        }
    }
}
