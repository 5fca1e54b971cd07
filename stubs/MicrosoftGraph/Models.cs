// Stand-in for the Microsoft.Graph 4.x package (needs Microsoft.Graph.Core 2.x, not served here): only the members GraphLib calls.
// Model types; the JSON names are the Graph REST camelCase names (see GraphServiceClient.JsonSettings).
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class QueryOption
    {
        public QueryOption(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Location Location { get; set; }
        public bool? IsAllDay { get; set; }
        public bool? IsOnlineMeeting { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public string OnlineMeetingUrl { get; set; }
        public IEnumerable<Attendee> Attendees { get; set; }
        public IEnumerable<string> Categories { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>DateTime is the wall-clock text exactly as Graph sends it, e.g. "2021-07-26T09:00:00.0000000".</summary>
    public class DateTimeTimeZone
    {
        public string DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Attendee
    {
        public EmailAddress EmailAddress { get; set; }
    }

    public class EmailAddress
    {
        public string Address { get; set; }
    }

    /// <summary>The events of one calendarView response; any @odata.nextLink page is not followed.</summary>
    public interface IUserCalendarViewCollectionPage : IList<Event>
    {
    }

    public class UserCalendarViewCollectionPage : List<Event>, IUserCalendarViewCollectionPage
    {
        public UserCalendarViewCollectionPage(IEnumerable<Event> events) : base(events)
        {
        }
    }
}
