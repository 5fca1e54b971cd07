using MynaRecorder.Core;
using System;
using System.ComponentModel;

namespace MynaRecorder.Recording
{
    /// <summary>
    /// One row of the post-production list: a file the recording produces, empty until it is ready.
    /// </summary>
    class ProductionItem : INotifyPropertyChanged
    {
        public enum Type
        {
            Json,
            WavFile,
            Mp3File,
            Mp4File,
            Transcription
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ProductionItem(Type itemtype)
        {
            ItemType = itemtype;
        }

        public Type ItemType { get; private set; }
        public string Filename { get; private set; }

        public string Description
        {
            get
            {
                switch (ItemType)
                {
                    case Type.Json: return "Recording details (.json)";
                    case Type.WavFile: return "Audio (.wav)";
                    case Type.Mp3File: return "Audio (.mp3)";
                    case Type.Mp4File: return "Video (.mp4)";
                    default: return "Transcript (.srt)";
                }
            }
        }

        public bool Ready { get { return !string.IsNullOrEmpty(Filename); } }
        public string Status { get { return Ready ? "Ready" : "Producing..."; } }

        /// <summary>
        /// Length of the wav file; null until it is ready or when it cannot be read.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                if (!Ready) return null;
                var info = new WavFileInfo(Filename);
                if (info.FileNotFound) return null;
                return TimeSpan.FromSeconds(info.DurationSeconds);
            }
        }

        public void SetFile(string name)
        {
            Filename = name;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }
}
