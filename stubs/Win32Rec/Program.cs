// Stand-in for the screen-capture helper program Win32Rec.exe (a Windows host program not built here).
// It serves the pipe "Win32Rec.<own PID>" and speaks ProcessProxy's line protocol; each clip is a black
// mp4 of the recorded length (paused time left out), made by ffmpeg from the PATH with the parameters of
// the shipped filler video, so clips and filler join with -codec copy.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Win32RecStandIn
{
    static class Program
    {
        static StreamWriter _writer;
        static string _clipPath = null;
        static DateTime _start;
        static DateTime? _pausedAt = null;
        static TimeSpan _paused = TimeSpan.Zero;

        static int Main()
        {
            using (var pipe = new NamedPipeServerStream("Win32Rec." + Environment.ProcessId, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // Nobody connecting within a minute ends the stand-in, so a failed run leaves no process.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        pipe.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        Console.Error.WriteLine("Win32Rec stand-in: no connection, exiting");
                        return 1;
                    }
                }
                var utf8 = new UTF8Encoding(false);
                var reader = new StreamReader(pipe, utf8);
                _writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
                Send("VERSION 0.0.0 (stand-in)");
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!Handle(line))
                            break;
                    }
                }
                catch (IOException)
                {
                    // The other end went away: same as CLOSE.
                }
            }
            return 0;
        }

        /// <summary>
        /// False for CLOSE.
        /// </summary>
        static bool Handle(string line)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1);
            DateTime now = DateTime.Now;
            switch (word)
            {
                case "CLOSE":
                    return false;
                case "RESTORE":
                    Send("SELECTION Window chosen by hand");
                    break;
                case "MONITOR":
                    int index;
                    Send("SELECTION Monitor " + (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ? (index + 1).ToString(CultureInfo.InvariantCulture) : arg));
                    break;
                case "HWND":
                    Send("SELECTION Window " + arg);
                    break;
                case "START":
                    _clipPath = arg;
                    _start = now;
                    _pausedAt = null;
                    _paused = TimeSpan.Zero;
                    Send("STARTED " + now.ToString("o", CultureInfo.InvariantCulture));
                    break;
                case "PAUSE":
                    if (arg == "true" && _pausedAt == null)
                        _pausedAt = now;
                    else if (arg == "false" && _pausedAt != null)
                    {
                        _paused += now - _pausedAt.Value;
                        _pausedAt = null;
                    }
                    break;
                case "STOP":
                    if (_clipPath == null)
                        break;
                    if (_pausedAt != null)
                        _paused += now - _pausedAt.Value;
                    WriteClip(_clipPath, (now - _start - _paused).TotalSeconds);
                    _clipPath = null;
                    Send("STOPPED " + now.ToString("o", CultureInfo.InvariantCulture));
                    break;
                default:
                    Console.Error.WriteLine("Win32Rec stand-in: unknown command " + line);
                    break;
            }
            return true;
        }

        static void Send(string message)
        {
            try
            {
                _writer.WriteLine(message);
            }
            catch (IOException)
            {
                // Nobody listening any more.
            }
        }

        static void WriteClip(string path, double seconds)
        {
            // One frame (0.2 s at 5 fps) at least.
            seconds = Math.Max(0.2, seconds);
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false };
            foreach (string a in new[] { "-nostdin", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "color=c=black:s=640x360:r=5",
                "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture), "-c:v", "libx264", "-pix_fmt", "yuv420p", "-g", "1", "-bf", "0", path })
                psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    Console.Error.WriteLine("Win32Rec stand-in: ffmpeg failed for " + path);
            }
        }
    }
}
