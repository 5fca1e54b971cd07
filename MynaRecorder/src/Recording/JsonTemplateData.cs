/*
 * Collects the metadata of one recording and saves it as a .json file by filling a text template
 * whose $NAME$ placeholders are replaced with JSON string literals. Values come from three places:
 * the constructor (json path, host name and Windows user), PopulateFromEvent (calendar fields) and
 * direct assignment of the remaining fields (file names and audio settings). Write then renders
 * the template and saves it. FromJson goes the other way, reading a saved .json back into an
 * instance so it can be changed and written again. ToLiteral is the shared step that turns each
 * value into a quoted, escaped string.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using MynaDataCommon;

namespace MynaRecorder.Recording
{
    // Class to hold the data to write to the .json template
    internal class JsonTemplateData
    {
        /// <summary>
        /// True marks a recording not tied to a calendar entry. It selects the origination text
        /// written to the template, and FromJson recovers it from that text.
        /// </summary>
        public bool IsAdHoc;
        public string Jsonfilename;
        public string Wavfilename;
        public string Mp3filename;
        public string Mp4filename;
        public int MicChannel;
        public string Workingpath;
        public string MeetingTitle;
        public string UserAccount;
        public string CalendarEvtId;
        public string Attendees;
        public string Bookmarks;
        public string StartTime;
        public string StopTime;
        public double AudioDuration;
        public int SampleRate;
        public string Location;
        public string Hostname;
        public string NTUser;
        public string UTCTimeZone;
        public string Language;
        public string RecordingDevice;
        public double? VAThreshold; // RMS threshold set at time of recording
        /// <summary>
        /// Starts as empty so the template gets an empty string when no video app is set. FromJson
        /// may still assign null, which WriteToTemplate turns back into "".
        /// </summary>
        public string VideoAppName = "";

        /// <summary>
        /// The target path, host name and current user are set at construction, so they are present
        /// even if nothing else is filled in. FromJson then overwrites Hostname and NTUser with the
        /// stored values.
        /// </summary>
        public JsonTemplateData(string filename)
        {
            Jsonfilename = filename;
            Hostname = Dns.GetHostName();
            NTUser = Environment.UserName;
        }

        public void PopulateFromEvent(CalendarEvent ce)
        {
            MeetingTitle = ce.Title;
            UserAccount = ce.AccountName;
            CalendarEvtId = ce.CalId;
            Attendees = ce.AttendeesCSV();
            IsAdHoc = ce.AdHocRecording;

            // The "s" format gives local date and time as yyyy-MM-ddTHH:mm:ss with no offset, and
            // "zzz" appends an offset such as +01:00, so together they form an ISO 8601 timestamp
            // with its zone.
            StartTime = ce.ActualStartTime.ToString("s") + ce.ActualStartTime.ToString("zzz");
            StopTime = ce.ActualStopTime.ToString("s") + ce.ActualStopTime.ToString("zzz");

            Location = ce.Location;
            Language = ce.Lang;
        }

        /// <summary>
        /// Each placeholder is replaced wherever it occurs, and every value except Bookmarks passes
        /// through ToLiteral, so a null field becomes "" in the output. A placeholder missing from
        /// the template is simply not written.
        /// </summary>
        public string WriteToTemplate(string templ, bool mono)
        {
            if (VideoAppName == null)
                VideoAppName = "";

            // The ad-hoc text carries a trailing newline, which is written escaped as \n in the
            // JSON. FromJson trims it off before comparing with "Ad-hoc".
            if (IsAdHoc)
                templ = templ.Replace("$ORIGINATION$", ToLiteral("Ad-hoc\n"));
            else
                templ = templ.Replace("$ORIGINATION$", ToLiteral("User Calendar"));

            templ = templ.Replace("$TITLE$", ToLiteral(MeetingTitle));
            templ = templ.Replace("$USERACCOUNT$", ToLiteral(UserAccount));
            templ = templ.Replace("$NTUSER$", ToLiteral(NTUser));
            templ = templ.Replace("$CALID$", ToLiteral(CalendarEvtId));
            templ = templ.Replace("$ATTENDEES$", ToLiteral(Attendees));
            templ = templ.Replace("$START$", ToLiteral(StartTime));
            templ = templ.Replace("$STOP$", ToLiteral(StopTime));
            templ = templ.Replace("$LOCATION$", ToLiteral(Location));
            templ = templ.Replace("$WAVFILENAME$", ToLiteral(Wavfilename));
            templ = templ.Replace("$MP3FILENAME$", ToLiteral(Mp3filename));
            templ = templ.Replace("$MP4FILENAME$", ToLiteral(Mp4filename));
            // The invariant culture keeps the decimal separator a dot, e.g. 123.5 rather than
            // 123,5 under a comma culture. That is the form FromJson parses back.
            templ = templ.Replace("$DURATION$", ToLiteral(AudioDuration.ToString(CultureInfo.InvariantCulture)));
            templ = templ.Replace("$SAMPLERATE$", ToLiteral(SampleRate.ToString()));
            templ = templ.Replace("$HOSTNAME$", ToLiteral(Hostname));
            templ = templ.Replace("$TIMEZONE$", ToLiteral(UTCTimeZone));
            templ = templ.Replace("$LANGUAGE$", ToLiteral(Language));
            templ = templ.Replace("$VIDEOAPPNAME$", ToLiteral(VideoAppName.ToString()));
            // If Bookmarks is null, string.Replace removes the placeholder entirely instead of
            // writing a literal.
            templ = templ.Replace("$BOOKMARKS$", Bookmarks); // All quoting done inside Bookmarks
            templ = templ.Replace("$MICCHANNEL$", ToLiteral(MicChannel.ToString()));
            templ = templ.Replace("$RECORDINGDEVICE$", ToLiteral(RecordingDevice));
            // A missing threshold is written as 0 rather than left out, so FromJson always finds a
            // number to parse.
            var threshold = 0.0;
            if (VAThreshold.HasValue)
                threshold = VAThreshold.Value;
            // Numbers are written and read with the invariant culture, so a file reads back the
            // same under any culture.
            templ = templ.Replace("$VATHRESHOLD$", ToLiteral(threshold.ToString(CultureInfo.InvariantCulture)));
            templ = templ.Replace("$WORKINGPATH$", ToLiteral(Workingpath));
            templ = templ.Replace("$AUDIOTYPE$", ToLiteral(mono ? "Mono" : "Stereo"));

            return templ;
        }

        internal void Write(string template, bool mono)
        {
            var filestr = WriteToTemplate(template, mono);
            // Overwrites any existing file at Jsonfilename.
            File.WriteAllText(Jsonfilename, filestr);
        }

        // Call the Microsoft 'C# Language' CodeDomProvider to convert a string that may
        // contain funky characters into a quoted literal e.g. @""$TITLE$"" becomes "\"$TITLE$\""
        private static string ToLiteral(string input)
        {
            if (input == null)
                input = "";
            using (var writer = new StringWriter())
            {
                using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    // The C# code generator emits the value as a C# string literal, escaping
                    // quotes, backslashes and control characters, e.g. a"b becomes "a\"b" with
                    // surrounding quotes.
                    provider.GenerateCodeFromExpression(new System.CodeDom.CodePrimitiveExpression(input), writer,
                        new CodeGeneratorOptions { IndentString = "\t" });
                    string literal = writer.ToString();
                    // For a long value the generator splits the literal into pieces joined by a
                    // plus, a newline and the tab indent. Removing that join text merges the
                    // pieces back into one literal.
                    literal = literal.Replace(string.Format("\" +{0}\t\"", Environment.NewLine), "");
                    while (literal[0] != '"') literal = literal.Substring(1);
                    // C# escapes a single quote as \', which is not a valid JSON escape, so it is
                    // turned back into a plain quote.
                    literal = literal.Replace(@"\'", @"'");
                    return literal;
                }
            }
        }

        /// <summary>
        /// Exists only as the deserialization target. The .json holds one Recording object whose
        /// properties Newtonsoft maps by name onto the class below.
        /// </summary>
        class RecordingData
        {
            public Recording Recording { get; set; }
        }

        class Recording
        {
            public string Title { get; set; }
            public string Location { get; set; }
            public string Origination { get; set; }
            public string Useraccount { get; set; }
            public string Ntuser { get; set; }
            public string Calid { get; set; }
            public string Attendees { get; set; }
            public string Start { get; set; }
            public string Stop { get; set; }
            public string Timezone { get; set; }
            public string Hostname { get; set; }
            public string Filename { get; set; }
            public string StreamingFilename { get; set; }
            public string StreamingvideoFilename { get; set; }
            public string Duration { get; set; }
            public string Samplerate { get; set; }
            public string Language { get; set; }
            public string Videoappname { get; set; }
            /// <summary>
            /// Typed as object so bookmarks of any JSON shape are accepted. FromJson serializes
            /// them back to JSON text.
            /// </summary>
            public object Bookmarks { get; set; }
            public string Micchannel { get; set; }
            public string Recordingdevice { get; set; }
            public string Vathreshold { get; set; }
            public string Audiotype { get; set; }
        }

        // Rehydrate a JsonTemplateData with info from .json
        public static JsonTemplateData FromJson(string filePath)
        {
            // The file must hold a Recording object, and Duration, Samplerate, Micchannel and
            // Vathreshold must be present and numeric, or the parse calls below throw. Duration
            // and threshold are parsed with the invariant culture to match WriteToTemplate, and
            // the threshold always comes back with a value, 0 if it was written as missing.
            RecordingData rd = Newtonsoft.Json.JsonConvert.DeserializeObject<RecordingData>(File.ReadAllText(filePath));
            // Jsonfilename is the file read, so calling Write on the result rewrites that .json.
            return new JsonTemplateData(filePath)
            {
                MeetingTitle = rd.Recording.Title,
                UserAccount = rd.Recording.Useraccount,
                NTUser = rd.Recording.Ntuser,
                CalendarEvtId = rd.Recording.Calid,
                Attendees = rd.Recording.Attendees,
                StartTime = rd.Recording.Start,
                StopTime = rd.Recording.Stop,
                UTCTimeZone = rd.Recording.Timezone,
                Hostname = rd.Recording.Hostname,
                Wavfilename = rd.Recording.Filename,
                Mp3filename = rd.Recording.StreamingFilename,
                Mp4filename = rd.Recording.StreamingvideoFilename,
                AudioDuration = double.Parse(rd.Recording.Duration, CultureInfo.InvariantCulture),
                SampleRate = int.Parse(rd.Recording.Samplerate),
                Language = rd.Recording.Language,
                VideoAppName = rd.Recording.Videoappname,
                Bookmarks = Newtonsoft.Json.JsonConvert.SerializeObject(rd.Recording.Bookmarks),
                MicChannel = int.Parse(rd.Recording.Micchannel),
                RecordingDevice = rd.Recording.Recordingdevice,
                VAThreshold = double.Parse(rd.Recording.Vathreshold, CultureInfo.InvariantCulture),
                IsAdHoc = rd.Recording.Origination.Trim() == "Ad-hoc"
            };
        }
    }
}
