// Stand-in for the Microsoft.Graph 4.x package (needs Microsoft.Graph.Core 2.x, not served here): only the members GraphLib calls.
// The client, the request builders for me/calendarView and me/calendar/events/{id}, and the one HTTP send path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        private static readonly HttpClient Http = new HttpClient();

        // DateParseHandling.None keeps dateTime strings as Graph sent them.
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };

        private const string BaseUrl = "https://graph.microsoft.com/v1.0";
        private readonly IAuthenticationProvider provider;

        public GraphServiceClient(IAuthenticationProvider provider)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public UserRequestBuilder Me => new UserRequestBuilder(this, BaseUrl + "/me");

        /// <summary>Authenticates and sends the message, returning the response body; throws on a non-success status.</summary>
        internal async Task<T> SendAsync<T>(HttpRequestMessage message)
        {
            using (message)
            {
                await provider.AuthenticateRequestAsync(message).ConfigureAwait(false);
                using (HttpResponseMessage response = await Http.SendAsync(message).ConfigureAwait(false))
                {
                    string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The real Graph client reports a failed call as a ServiceException
                        // carrying the parsed Graph error; this stub throws an
                        // HttpRequestException with the status and raw body instead.
                        throw new HttpRequestException(
                            $"Graph {message.Method} {message.RequestUri} failed: {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                    }
                    return JsonConvert.DeserializeObject<T>(body, JsonSettings);
                }
            }
        }
    }

    /// <summary>What every request builder and request holds: the client and its URL.</summary>
    public abstract class RequestPart
    {
        internal readonly GraphServiceClient client;
        internal readonly string url;

        internal RequestPart(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }
    }

    public class UserRequestBuilder : RequestPart
    {
        internal UserRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public UserCalendarViewCollectionRequestBuilder CalendarView =>
            new UserCalendarViewCollectionRequestBuilder(client, url + "/calendarView");

        public CalendarRequestBuilder Calendar => new CalendarRequestBuilder(client, url + "/calendar");
    }

    public class UserCalendarViewCollectionRequestBuilder : RequestPart
    {
        internal UserCalendarViewCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public UserCalendarViewCollectionRequest Request(IEnumerable<QueryOption> options)
        {
            string query = string.Join("&", (options ?? Enumerable.Empty<QueryOption>())
                .Select(o => o.Name + "=" + Uri.EscapeDataString(o.Value ?? "")));
            return new UserCalendarViewCollectionRequest(client, query.Length == 0 ? url : url + "?" + query);
        }
    }

    public class UserCalendarViewCollectionRequest : RequestPart
    {
        internal UserCalendarViewCollectionRequest(GraphServiceClient client, string url) : base(client, url) { }

        /// <summary>A new, unauthenticated GET message for this request.</summary>
        public HttpRequestMessage GetHttpRequestMessage()
        {
            return new HttpRequestMessage(HttpMethod.Get, url);
        }

        public async Task<IUserCalendarViewCollectionPage> GetAsync()
        {
            CollectionResponse response = await client.SendAsync<CollectionResponse>(GetHttpRequestMessage()).ConfigureAwait(false);
            // Only value is read from the response, so @odata.nextLink, which the real client
            // turns into a next-page request, is dropped and a calendar view reads as a single
            // page.
            return new UserCalendarViewCollectionPage(response?.Value ?? new List<Event>());
        }

        private class CollectionResponse
        {
            public List<Event> Value { get; set; }
        }
    }

    public class CalendarRequestBuilder : RequestPart
    {
        internal CalendarRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public CalendarEventsCollectionRequestBuilder Events => new CalendarEventsCollectionRequestBuilder(client, url + "/events");
    }

    public class CalendarEventsCollectionRequestBuilder : RequestPart
    {
        internal CalendarEventsCollectionRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public EventRequestBuilder this[string id] => new EventRequestBuilder(client, url + "/" + Uri.EscapeDataString(id));
    }

    public class EventRequestBuilder : RequestPart
    {
        internal EventRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public EventRequest Request() => new EventRequest(client, url);
    }

    public class EventRequest : RequestPart
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        internal EventRequest(GraphServiceClient client, string url) : base(client, url) { }

        /// <summary>PATCHes the event's non-null properties and returns the event Graph sends back.</summary>
        public Task<Event> UpdateAsync(Event eventToUpdate)
        {
            string json = JsonConvert.SerializeObject(eventToUpdate, GraphServiceClient.JsonSettings);
            var message = new HttpRequestMessage(Patch, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return client.SendAsync<Event>(message);
        }
    }
}
