using log4net;
using System;
using System.Threading.Tasks;

namespace MynaRecorder.ScreenRecorder
{
    /// <summary>
    /// Holds the one proxy to the screen-capture helper. GetProxy is null until the helper is
    /// started and connected, after a failed start and after CloseRecorderAysnc.
    /// </summary>
    static class Win32RecIPC
    {
        public delegate void Callback(ProcessProxy pp);

        static readonly ILog log = LogManager.GetLogger("FileAppender");
        static readonly object _lock = new object();
        static ProcessProxy _proxy = null;

        /// <summary>
        /// Starts the helper, or attaches to the running one with that pid, connects and then calls
        /// fn with the proxy, all on a pool thread: fn runs after this returns. Messages from the
        /// helper are read only once fn returns, so handlers subscribed in fn miss none. Failures
        /// are logged and leave GetProxy null. x is not used (callers pass null). The task ends
        /// after fn; callers may ignore it.
        /// </summary>
        public static Task StartRecorderAysnc(object x, Callback fn, int? pid)
        {
            return Task.Run(() =>
            {
                ProcessProxy pp;
                try
                {
                    pp = pid.HasValue ? ProcessProxy.Attach(pid.Value) : ProcessProxy.Start();
                    pp.Connect();
                }
                catch (Exception e)
                {
                    log.Error("Win32RecIPC.StartRecorderAysnc - " + ProcessProxy.RecorderAppExeName
                        + (pid.HasValue ? " PID " + pid.Value : "") + ": " + e.Message);
                    return;
                }
                log.Info("Win32RecIPC connected to " + ProcessProxy.RecorderAppExeName + " PID " + pp.Pid);

                ProcessProxy previous;
                lock (_lock)
                {
                    previous = _proxy;
                    _proxy = pp;
                }
                // A helper left from an earlier start is not left running.
                if (previous != null)
                    Task.Run(() => previous.Close());

                try
                {
                    fn?.Invoke(pp);
                }
                catch (Exception e)
                {
                    log.Error("Win32RecIPC.StartRecorderAysnc callback - " + e);
                }
                pp.StartReading();
            });
        }

        /// <summary>
        /// Null when there is no helper or its pipe has closed.
        /// </summary>
        public static ProcessProxy GetProxy()
        {
            lock (_lock)
            {
                return (_proxy != null && _proxy.IsAlive) ? _proxy : null;
            }
        }

        /// <summary>
        /// Drops the proxy at once; asking the helper to exit and waiting for it happen on a pool
        /// thread.
        /// </summary>
        public static void CloseRecorderAysnc()
        {
            ProcessProxy pp;
            lock (_lock)
            {
                pp = _proxy;
                _proxy = null;
            }
            if (pp != null)
                Task.Run(() => pp.Close());
        }
    }
}
