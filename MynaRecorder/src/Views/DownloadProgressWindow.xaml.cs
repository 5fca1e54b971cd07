using MynaDataCommon;
using MynaRecorder.Recording;
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace MynaRecorder.Views
{
    /// <summary>
    /// Downloads the speech recogniser from whisper_download_url to TranscriptionPostProcessor.WhisperExe
    /// and shows how far it got. Closing the window cancels the download.
    /// </summary>
    public partial class DownloadProgressWindow : Window
    {
        /// <summary>
        /// True when the download starts; false when it ends, fails or is cancelled.
        /// </summary>
        public event EventHandler<bool> OnUpdateDownloadFlag;

        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public DownloadProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns at once; the window shows the outcome. The file is written under a temporary name
        /// and moved into place only when complete, so a broken download never counts as installed.
        /// </summary>
        public async void StartDownload()
        {
            OnUpdateDownloadFlag?.Invoke(this, true);
            string target = TranscriptionPostProcessor.WhisperExe;
            string part = target + ".download";
            try
            {
                string url = ConfigurationManager.AppSettings["whisper_download_url"];
                if (string.IsNullOrEmpty(url))
                    throw new InvalidOperationException("whisper_download_url is not set in the program's config.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                // Disposing the response ends a read that waits on a stalled connection.
                using (_cancel.Token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? 0;
                    Progress.IsIndeterminate = total <= 0;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var file = File.Create(part))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        int n;
                        while ((n = await source.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, n, _cancel.Token);
                            done += n;
                            if (total > 0)
                                Progress.Value = 100.0 * done / total;
                            StatusText.Text = $"Downloading Whisper: {done / 1048576.0:0.0} MB" + (total > 0 ? $" of {total / 1048576.0:0.0} MB" : "");
                        }
                    }
                }
                _cancel.Token.ThrowIfCancellationRequested();
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(part, target);
                Progress.IsIndeterminate = false;
                Progress.Value = 100;
                StatusText.Text = "Whisper installed.";
                MynaGlobal.Log.Info("Whisper downloaded to " + target);
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(part);
                }
                catch (Exception)
                {
                    // Left behind; it is overwritten by the next download and never run.
                }
                Progress.IsIndeterminate = false;
                string reason = _cancel.IsCancellationRequested ? "cancelled" : ex.Message;
                StatusText.Text = "Download failed: " + reason;
                MynaGlobal.Log.Error("Whisper download failed: " + reason);
            }
            OnUpdateDownloadFlag?.Invoke(this, false);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _cancel.Cancel();
        }
    }
}
