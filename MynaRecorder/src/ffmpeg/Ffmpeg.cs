/*
 * Builds ffmpeg command lines and runs ffmpeg.exe hidden, for cutting, joining, compressing,
 * muxing and MP3 encoding. Filler video is produced by a chain of calls. GenerateFiller decides
 * how many 600-second copies of a black filler clip are needed, CreateExtendedFiller writes a
 * concat manifest through CreateManifest, Concat joins the copies, and CutFile trims the result to
 * the requested length.
 */
using MynaDataCommon;
using MynaRecorder.ScreenRecorder;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;


namespace MynaRecorder.ffmpeg
{
    class Ffmpeg
    {
        static readonly string FFMPEG_EXE = "ffmpeg.exe";
        static readonly string FILLER_600_MP4 = "filler_black_800k_600s.mp4"; 
        static readonly double FILLER_600_DURATION = 600;

        /// <summary>
        /// Wraps a path in double quotes so that paths with spaces stay one ffmpeg argument.
        /// </summary>
        private static string QuoteStr(string p)
        {
            return string.Format("\"{0}\"", p);
        }

        public static string EXEPATH = null;

        private static string FQExePath()
        {
            // With no folder set, the bare name is passed on and the operating system resolves it.
            if (EXEPATH == null)
                return FFMPEG_EXE;
            return Path.Combine(EXEPATH, FFMPEG_EXE);
        }

        private static void Exec(string args, bool waitforexit = true)
        {
            string msg = "ffmpeg.Exec: " + FFMPEG_EXE + " " + args;
            MynaGlobal.Log.Info(msg);

            using (Process p = new Process())
            {
                p.StartInfo.FileName = FQExePath();
                p.StartInfo.Arguments = args;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
                // With waitforexit false, the Process object is disposed while ffmpeg keeps
                // running, and the caller cannot tell when the output is ready.
                if (waitforexit)
                    p.WaitForExit();
            }
        }

        public static void CutFile(string infile, string outfile, double seconds, string workingfolder, int width, int height)
        {
            // Copies streams without re-encoding, from zero for the given seconds. Invariant
            // culture keeps 12.5 as "12.5" rather than "12,5". The folder and size arguments are
            // not used.
            Exec($"-ss 00:00:00 -i {QuoteStr(infile)} -t {seconds.ToString(CultureInfo.InvariantCulture)} -c copy {QuoteStr(outfile)}");
        }
        public static void GenerateFiller(string outfile, double duration, string workingfolder, string srcFolder, int width, int height)
        {
            // A zero or negative duration produces no file, and neither does a missing filler file
            // below.
            if (duration <= 0)
                return;

            // Looked up in srcFolder, as CreateExtendedFiller does, not in the current directory.
            string filler_filename = Path.Combine(srcFolder, FILLER_600_MP4);
            double filler_duration = FILLER_600_DURATION;

            if(!File.Exists(filler_filename))
            {
                MynaGlobal.Log.Error("FILLER FILE NOT FOUND " + filler_filename);
                return;
            }

            // For 1500 seconds: Ceiling(2.5) = 3 copies, joined to 1800 seconds, then cut to 1500.
            // For 400 seconds, one copy is enough and the original 600-second file is cut
            // directly.
            int num_files = (int) Math.Ceiling(duration / filler_duration);
            if (num_files > 1)
            {
                filler_filename = CreateExtendedFiller(workingfolder, srcFolder, num_files, FILLER_600_MP4);
                filler_duration = num_files * FILLER_600_DURATION;
            }
            CutFile(filler_filename, outfile, duration, workingfolder, width, height);
        }
        /// <summary>
        /// Writes the concat demuxer format: one line per input, such as file '&lt;path&gt;'.
        /// Throws on a null or empty list.
        /// </summary>
        public static void CreateManifest(string[] files, string outfile)
        {
            if (files == null || files.Length == 0)
                throw new ArgumentException("No files to add to manifest");
            StringBuilder sb = new StringBuilder();
            foreach (string fn in files)
            {
                sb.AppendLine("file '" + fn + "'");
            }
            File.WriteAllText(outfile, sb.ToString());
        }

        private static string CreateExtendedFiller(string workingfolder, string srcFolder, int num_files, string filler_filename)
        {
            string[] files = new string[num_files];

            for (int i = 0; i < num_files; i++)
            {
                files[i] = Path.Combine(srcFolder, filler_filename);
            }
            // The name depends only on the total length, for example manifest1800.txt and
            // manifest1800.mp4 for three copies, so the same count reuses and overwrites the same
            // files.
            string outfile = Path.Combine(workingfolder, $"manifest{num_files * FILLER_600_DURATION}.txt");
            CreateManifest(files, outfile);
            // CutFile reads a video, not a manifest, so the copies are joined first.
            string joined = Path.ChangeExtension(outfile, ".mp4");
            Concat(outfile, joined);
            return joined;
        }
        public static void Concat(string manifest, string outfile)
        {
            // -safe 0 lets the manifest hold absolute paths; -y overwrites outfile.
            Exec("-y -f concat -safe 0 -i " + QuoteStr(manifest) + "  -codec copy " + QuoteStr(outfile));
        }
        public static void CompressVideo(string inputfile, string outputfile)
        {
            // Re-encodes with a 200 kbit/s target bitrate; unlike the other commands, there is no
            // -y to overwrite an existing output.
            Exec("-i " + QuoteStr(inputfile) + " -b 200k " + QuoteStr(outputfile));
        }

        internal static void CombineAudio(string videoclip, string audiolip, string outfile)
        {
            // Takes the first stream of the video file and the first stream of the audio file. The
            // video is copied unchanged and the audio is encoded for the output container; -y
            // overwrites outfile.
            Exec("-y -i "+ QuoteStr(videoclip) + " -i "+ QuoteStr(audiolip) + " -map 0:0 -map 1:0 -c:v copy -preset ultrafast -async 1 "+QuoteStr(outfile));
        }

        internal static void EncodeMp3(string infile, string outfile, bool mono)
        {
            // -ac 1 folds the channels into one; -y overwrites outfile.
            Exec("-y -i " + QuoteStr(infile) + " -codec:a libmp3lame" + (mono ? " -ac 1 " : " ") + QuoteStr(outfile));
        }
    }
}
