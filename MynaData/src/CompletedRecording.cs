using System;

namespace MynaData
{
    /// <summary>
    /// Used to keep track of files written to appdata that haven't
    /// been successfully written to Google drive.
    /// </summary>
    public class CompletedRecording
    {
        /// <summary>
        /// Holds the two local files of one finished recording together with its calendar id and
        /// stop time.
        /// </summary>
        public CompletedRecording(string id, string wav, string json, DateTime stopTime)
        {
            CalendarId = id;
            WavFile = wav;
            JsonFile = json;
            StopTime = stopTime;
        }

        public string CalendarId { get; private set; }
        public string WavFile { get; private set; }
        public string JsonFile { get; private set; }
        
        public DateTime StopTime { get; private set; }
    }
}
