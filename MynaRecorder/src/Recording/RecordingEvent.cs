/*
 * Defines the timestamped events kept in the recorder's session log. Each event carries a media
 * source (audio or video), an event kind and an optional auxiliary file name. The abstract base
 * sets these once in its constructor, the two subclasses fix the media source, and the video
 * subclass also stores a clip number.
 */
using System;

namespace MynaRecorder.Recording
{
    abstract class RecordingEvent
    {
        internal DateTime Time { get; private set; }
        internal MediaSource Media { get; private set; }
        internal EventType Type { get; private set; }

        internal string AuxFile { get; private set; }

        protected RecordingEvent(MediaSource ms, EventType et, DateTime? dt = null, string auxfile = null)
        {
            Type = et;
            // With no time given, the event is stamped with the local time at which it was
            // created.
            Time = dt ?? DateTime.Now;
            Media = ms;
            AuxFile = auxfile;
        }

        internal enum EventType
        {
            Start,
            Stop, // Graceful
            End,
            Abort,
            PauseOn,
            PauseOff,
            MicMute,
            MicUnmute,
            SpeakerMute,
            SpeakerUnmute,
            Bookmark,
        }

        internal enum MediaSource
        {
            Audio,
            Video
        }

        /// <summary>
        /// Produces one pipe-separated line such as Audio|Start|&lt;long time&gt;|null, writing
        /// null when there is no aux file.
        /// </summary>
        public override string ToString()
        {
            var str = "null";
            if (!String.IsNullOrEmpty(AuxFile))
                str = AuxFile;
            return string.Format("{0}|{1}|{2}|{3}", Media, Type, Time.ToLongTimeString(), str);
        }
    }

    class VideoRecordingEvent : RecordingEvent
    {
        /// <summary>
        /// Comes from the caller; RecordingManager.LogEvent passes -1 when none is given.
        /// </summary>
        public int ClipNumber { get; private set; }

        internal VideoRecordingEvent(int clipNum, RecordingEvent.EventType et, DateTime? dt = null, string auxfile = null)
            : base(MediaSource.Video, et, dt, auxfile)
        {
            ClipNumber = clipNum;
        }
    }

    class AudioRecordingEvent : RecordingEvent
    {
        internal AudioRecordingEvent(RecordingEvent.EventType et, DateTime? dt = null, string auxfile = null)
            : base(MediaSource.Audio, et, dt, auxfile)
        {
        }
    }
}
