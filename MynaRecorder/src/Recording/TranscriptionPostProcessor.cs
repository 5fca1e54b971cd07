using log4net;
using MynaDataCommon;
using System;
using System.Diagnostics;
using System.IO;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// Runs the speech recogniser (Whisper, a separate program) on the mixed wav and places its
    /// .srt beside the recording.
    /// </summary>
    class TranscriptionPostProcessor
    {
        /// <summary>
        /// Where the recogniser is installed; the download writes it here.
        /// </summary>
        public static string WhisperExe { get { return Path.Combine(MynaGlobal.AppDataPath, "whisper", "whisper.exe"); } }

        RecordingManager _rm;
        string _language;
        string _model;
        bool _isDownloading;

        public TranscriptionPostProcessor(RecordingManager rm, string language, string model, bool isDownloading)
        {
            _rm = rm;
            _language = language;
            _model = model;
            _isDownloading = isDownloading;
        }

        public void PostProcess()
        {
            if (Transcribe(WhisperExe, _rm.AudioMgr.MixOutputFileWav, _rm.TranscriptionFilename, _rm.WorkingPath, _language, _model, _isDownloading, _rm.log))
                _rm.FileReady(ProductionItem.Type.Transcription);
        }

        /// <summary>
        /// Runs exe on wavFile, which writes its .srt into workingFolder, and moves that to srtFile.
        /// Logs to log. Returns false when nothing was written.
        /// </summary>
        internal static bool Transcribe(string exe, string wavFile, string srtFile, string workingFolder, string language, string model, bool isDownloading, ILog log)
        {
            // A recogniser still downloading may be incomplete, so it is not run.
            if (isDownloading || !File.Exists(exe))
            {
                log.Info("TranscriptionPostProcessor.Transcribe - skipped: " + (isDownloading ? "recogniser is downloading" : "no recogniser at " + exe));
                return false;
            }

            string args = $"{StringHelper.QuoteStr(wavFile)} --model {model} --language {language} --output_format srt --output_dir {StringHelper.QuoteStr(workingFolder)}";
            log.Info("TranscriptionPostProcessor.Transcribe - " + exe + " " + args);
            // The recogniser writes <output_dir>/<wav name without extension>.srt.
            string made = Path.Combine(workingFolder, Path.GetFileNameWithoutExtension(wavFile) + ".srt");
            try
            {
                using (var p = new Process())
                {
                    p.StartInfo.FileName = exe;
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode != 0 || !File.Exists(made))
                    {
                        log.Error($"TranscriptionPostProcessor.Transcribe - failed: exit code {p.ExitCode}, {made} " + (File.Exists(made) ? "written" : "missing"));
                        return false;
                    }
                }
                if (File.Exists(srtFile))
                    File.Delete(srtFile);
                File.Move(made, srtFile);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("TranscriptionPostProcessor.Transcribe - failed: " + ex.Message);
                return false;
            }
        }
    }
}
