// Stand-in for the Google.Apis.Calendar.v3 package, which is not served here: only the members GoogleLib calls.
using System.Collections.Generic;

using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    /// <summary>Google Calendar API v3 client.</summary>
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public EventsResource Events { get; }

        public override string Name => "calendar";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => new string[0];
    }

    /// <summary>The "events" collection.</summary>
    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists the events of a calendar.</summary>
        public virtual ListRequest List(string calendarId)
        {
            return new ListRequest(service, calendarId);
        }

        /// <summary>GET calendars/{calendarId}/events.</summary>
        public class ListRequest : ClientServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public enum OrderByEnum
            {
                [StringValue("startTime")]
                StartTime,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            /// <summary>Upper bound (exclusive) for an event's start time; sent as RFC3339.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual System.DateTime? TimeMax { get; set; }

            /// <summary>Lower bound (exclusive) for an event's end time; sent as RFC3339.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual System.DateTime? TimeMin { get; set; }

            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("timeMax", "query", false);
                AddParameter("timeMin", "query", false);
                AddParameter("showDeleted", "query", false);
                AddParameter("singleEvents", "query", false);
                AddParameter("orderBy", "query", false);
            }

            private void AddParameter(string name, string type, bool required)
            {
                RequestParameters.Add(name, new Parameter
                {
                    Name = name,
                    IsRequired = required,
                    ParameterType = type,
                });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>Response body of events.list.</summary>
    public class Events : IDirectResponseSchema
    {
        /// <summary>
        /// The real Events response also carries NextPageToken and other paging fields; this stub
        /// keeps only items and etag, so any list deserialized here reads as a single page.
        /// </summary>
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("colorId")]
        public virtual string ColorId { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }

        [JsonProperty("attendees")]
        public virtual IList<EventAttendee> Attendees { get; set; }
    }

    /// <summary>
    /// Unlike the real EventDateTime, this stub has no Date or TimeZone property, so an all-day
    /// event's date is not read at all.
    /// </summary>
    public class EventDateTime
    {
        /// <summary>Null for all-day events, which carry "date" instead.</summary>
        [JsonProperty("dateTime")]
        public virtual System.DateTime? DateTime { get; set; }
    }

    public class EventAttendee
    {
        [JsonProperty("email")]
        public virtual string Email { get; set; }
    }
}
