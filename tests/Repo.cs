/*
 * Finds the repository root by walking up from the test output folder to the one holding
 * MynaRecorder.sln. Runs processes and returns their trimmed standard output. Probe wraps ffprobe
 * so that each requested entry prints as a bare value, one per line, and Seconds parses such
 * values culture-independently.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MynaRecorder.Tests
{
    /// <summary>
    /// The checkout the tests run in, and ffprobe's reading of the media files they make.
    /// </summary>
    static class Repo
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "MynaRecorder.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child process.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        public static string Probe(string file, string entries)
        {
            // nw=1 drops the section wrappers and nk=1 drops the key names.
            return Run("ffprobe", $"-v error -show_entries {entries} -of default=nw=1:nk=1 \"{file}\"");
        }

        public static double Seconds(string text)
        {
            // ffprobe prints a dot decimal, so the parse ignores the current culture.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
