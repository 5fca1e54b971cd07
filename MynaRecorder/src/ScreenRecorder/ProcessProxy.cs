using log4net;
using MynaDataCommon;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace MynaRecorder.ScreenRecorder
{
    /// <summary>
    /// Talks to the screen-capture helper RecorderAppExeName over the named pipe
    /// "Win32Rec.&lt;helper PID&gt;", one UTF-8 text line per message: a word, then a space and its
    /// argument when it has one.
    /// To the helper: "START &lt;clip path&gt;", "STOP", "PAUSE true" or "PAUSE false", "RESTORE"
    /// (the helper's own window picker), "MONITOR &lt;index in Screen.AllScreens&gt;",
    /// "HWND &lt;window handle, decimal&gt;", "CLOSE" (the helper exits).
    /// From the helper: "VERSION &lt;text&gt;" once connected, "SELECTION &lt;name&gt;" (nothing after
    /// SELECTION when nothing is selected), "STARTED &lt;time&gt;", "STOPPED &lt;time&gt;" once the
    /// clip file is written, "CAPTURECLOSED &lt;time&gt;" when the captured window goes away.
    /// Times are round-trip ("o") strings. Events are raised on the reader thread.
    /// </summary>
    class ProcessProxy
    {
        public const string RecorderAppExeName = "Win32Rec.exe";
        const string PIPE_PREFIX = "Win32Rec.";
        const int CONNECT_TIMEOUT_MS = 15000;
        /// <summary>
        /// The helper may still be writing the last clip when it is asked to close.
        /// </summary>
        const int CLOSE_TIMEOUT_MS = 30000;

        public delegate void SelectionHandler(string appname);
        public delegate void TimeHandler(DateTime time);
        public delegate void VersionHandler(string productVersion);

        /// <summary>
        /// appname is null when nothing is selected.
        /// </summary>
        public event SelectionHandler OnSelectionChange;
        public event TimeHandler OnStartRecording;
        public event TimeHandler OnStopRecording;
        public event VersionHandler OnVersionInfo;
        public event TimeHandler OnCaptureClosed;

        static readonly ILog log = LogManager.GetLogger("FileAppender");

        readonly Process _process;
        readonly bool _startedHere;
        NamedPipeClientStream _pipe;
        StreamReader _reader;
        StreamWriter _writer;
        readonly object _writeLock = new object();
        volatile bool _alive = false;
        volatile bool _closing = false;

        private ProcessProxy(Process process, bool startedHere)
        {
            _process = process;
            _startedHere = startedHere;
        }

        /// <summary>
        /// The helper's PID, which also names its pipe.
        /// </summary>
        internal int Pid { get { return _process.Id; } }

        /// <summary>
        /// False once the pipe is closed or broken.
        /// </summary>
        internal bool IsAlive { get { return _alive; } }

        /// <summary>
        /// Starts the helper from the install folder.
        /// </summary>
        internal static ProcessProxy Start()
        {
            var psi = new ProcessStartInfo(Path.Combine(MynaGlobal.InstallDirectory, RecorderAppExeName))
            {
                UseShellExecute = false,
                WorkingDirectory = MynaGlobal.InstallDirectory,
            };
            return new ProcessProxy(Process.Start(psi), true);
        }

        /// <summary>
        /// For a helper already running, e.g. one started by hand in a debugger.
        /// </summary>
        internal static ProcessProxy Attach(int pid)
        {
            return new ProcessProxy(Process.GetProcessById(pid), false);
        }

        /// <summary>
        /// Waits for the helper to serve its pipe; gives up when it exits first or after
        /// CONNECT_TIMEOUT_MS, and then ends a helper it started itself.
        /// </summary>
        internal void Connect()
        {
            // Asynchronous, so that on Windows a write is not held up by the reader's pending read.
            _pipe = new NamedPipeClientStream(".", PIPE_PREFIX + _process.Id, PipeDirection.InOut, PipeOptions.Asynchronous);
            DateTime deadline = DateTime.Now.AddMilliseconds(CONNECT_TIMEOUT_MS);
            while (true)
            {
                try
                {
                    _pipe.Connect(250);
                    break;
                }
                catch (TimeoutException)
                {
                    if (_process.HasExited)
                    {
                        _pipe.Dispose();
                        throw new IOException(RecorderAppExeName + " exited before serving its pipe");
                    }
                    if (DateTime.Now > deadline)
                    {
                        _pipe.Dispose();
                        if (_startedHere)
                            _process.Kill();
                        throw;
                    }
                }
            }
            var utf8 = new UTF8Encoding(false);
            _reader = new StreamReader(_pipe, utf8);
            _writer = new StreamWriter(_pipe, utf8) { AutoFlush = true, NewLine = "\n" };
            _alive = true;
        }

        /// <summary>
        /// Called once the owner has subscribed, so no message, VERSION included, is raised before
        /// anyone listens.
        /// </summary>
        internal void StartReading()
        {
            var t = new Thread(ReadLoop) { IsBackground = true, Name = "Win32Rec reader" };
            t.Start();
        }

        public void StartRecording(string path)
        {
            Send("START " + path);
        }

        public void StopRecording()
        {
            Send("STOP");
        }

        public void PauseRecording(bool state)
        {
            Send(state ? "PAUSE true" : "PAUSE false");
        }

        /// <summary>
        /// Brings up the helper's own window picker.
        /// </summary>
        public void Restore()
        {
            Send("RESTORE");
        }

        public void SetCaptureItemFromMonitor(int monitorIndex)
        {
            Send("MONITOR " + monitorIndex.ToString(CultureInfo.InvariantCulture));
        }

        public void SetCaptureItemFromHwnd(IntPtr hwnd)
        {
            Send("HWND " + hwnd.ToInt64().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Asks the helper to exit and waits for it, then closes the pipe. Blocks for up to
        /// CLOSE_TIMEOUT_MS; Win32RecIPC calls it off the caller's thread.
        /// </summary>
        internal void Close()
        {
            if (_closing)
                return;
            if (_alive)
                Send("CLOSE");
            _closing = true;
            try
            {
                if (!_process.WaitForExit(CLOSE_TIMEOUT_MS))
                    log.Error(RecorderAppExeName + " did not exit after CLOSE");
            }
            catch (Exception e)
            {
                log.Error("ProcessProxy.Close - " + e.Message);
            }
            _alive = false;
            _pipe?.Dispose();
            _process.Dispose();
        }

        /// <summary>
        /// A dead pipe is logged rather than thrown, as the callers only log a missing proxy too.
        /// </summary>
        private void Send(string message)
        {
            if (!_alive || _closing)
            {
                log.Error("ProcessProxy.Send - pipe closed, dropped: " + message);
                return;
            }
            try
            {
                lock (_writeLock)
                {
                    _writer.WriteLine(message);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                _alive = false;
                log.Error("ProcessProxy.Send - " + message + ": " + e.Message);
            }
        }

        private void ReadLoop()
        {
            try
            {
                string line;
                while ((line = _reader.ReadLine()) != null)
                    Dispatch(line);
            }
            catch (Exception e)
            {
                if (!_closing)
                    log.Error("ProcessProxy reader - " + e.Message);
            }
            _alive = false;
        }

        /// <summary>
        /// A handler that throws is logged, so the reader goes on with the next message.
        /// </summary>
        private void Dispatch(string line)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1);
            try
            {
                switch (word)
                {
                    case "VERSION":
                        OnVersionInfo?.Invoke(arg);
                        break;
                    case "SELECTION":
                        OnSelectionChange?.Invoke(arg.Length == 0 ? null : arg);
                        break;
                    case "STARTED":
                        OnStartRecording?.Invoke(ParseTime(arg));
                        break;
                    case "STOPPED":
                        OnStopRecording?.Invoke(ParseTime(arg));
                        break;
                    case "CAPTURECLOSED":
                        OnCaptureClosed?.Invoke(ParseTime(arg));
                        break;
                    default:
                        log.Warn("ProcessProxy - unknown message from " + RecorderAppExeName + ": " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                log.Error("ProcessProxy - handling \"" + line + "\": " + e);
            }
        }

        /// <summary>
        /// An unreadable time is logged and replaced by the time it arrived.
        /// </summary>
        private static DateTime ParseTime(string s)
        {
            DateTime t;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                return t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;
            log.Warn("ProcessProxy - unreadable time \"" + s + "\"");
            return DateTime.Now;
        }
    }
}
