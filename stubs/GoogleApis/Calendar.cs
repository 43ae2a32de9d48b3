// Stand-in for the Google.Apis.Calendar.v3 package (not served here): only the members that
// courier calls, each a real call to the Calendar REST API v3 through the served Google.Apis
// package.
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }

        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => [];

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }
    }

    public class CalendarListResource(IClientService service)
    {
        public RestRequest<CalendarList> List() => new(service, "GET", "users/me/calendarList");
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new(service, EventsPath(calendarId));

        public RestRequest<Event> Insert(Event body, string calendarId) =>
            new(service, "POST", EventsPath(calendarId), body);

        public RestRequest<Event> Get(string calendarId, string eventId) =>
            new(service, "GET", EventPath(calendarId, eventId));

        public RestRequest<Event> Update(Event body, string calendarId, string eventId) =>
            new(service, "PUT", EventPath(calendarId, eventId), body);

        public RestRequest<string> Delete(string calendarId, string eventId) =>
            new(service, "DELETE", EventPath(calendarId, eventId));

        public QuickAddRequest QuickAdd(string calendarId, string text) =>
            new(service, $"{EventsPath(calendarId)}/quickAdd") { Text = text };

        private static string EventsPath(string calendarId) => $"calendars/{Uri.EscapeDataString(calendarId)}/events";

        private static string EventPath(string calendarId, string eventId) =>
            $"{EventsPath(calendarId)}/{Uri.EscapeDataString(eventId)}";

        public class ListRequest(IClientService service, string path) : RestRequest<Events>(service, "GET", path)
        {
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string? TimeMinRaw { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string? TimeMaxRaw { get; set; }

            public DateTimeOffset? TimeMinDateTimeOffset
            {
                get => EventDateTime.Parse(TimeMinRaw);
                set => TimeMinRaw = EventDateTime.Format(value);
            }

            public DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => EventDateTime.Parse(TimeMaxRaw);
                set => TimeMaxRaw = EventDateTime.Format(value);
            }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public int? MaxResults { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public OrderByEnum? OrderBy { get; set; }

            /// <summary>
            /// Only StartTime is offered; the library's enum also has Updated.
            /// </summary>
            public enum OrderByEnum
            {
                [StringValue("startTime")] StartTime,
            }
        }

        public class QuickAddRequest(IClientService service, string path) : RestRequest<Event>(service, "POST", path)
        {
            [RequestParameter("text", RequestParameterType.Query)]
            public string? Text { get; set; }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CalendarList
    {
        public IList<CalendarListEntry>? Items { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CalendarListEntry
    {
        public string? Id { get; set; }
        public string? Summary { get; set; }
        public string? Description { get; set; }
        public bool? Primary { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Events
    {
        public IList<Event>? Items { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Event
    {
        public string? Id { get; set; }
        public string? Summary { get; set; }
        public string? Location { get; set; }
        public string? Description { get; set; }
        public EventDateTime? Start { get; set; }
        public EventDateTime? End { get; set; }
        public IList<EventAttendee>? Attendees { get; set; }
        public RemindersData? Reminders { get; set; }
        public string? Status { get; set; }
        public string? HtmlLink { get; set; }

        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class RemindersData
        {
            public bool? UseDefault { get; set; }
            public IList<EventReminder>? Overrides { get; set; }
        }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EventDateTime
    {
        public string? Date { get; set; }

        [JsonProperty("dateTime")]
        public string? DateTimeRaw { get; set; }

        [JsonIgnore]
        public DateTimeOffset? DateTimeDateTimeOffset
        {
            get => Parse(DateTimeRaw);
            set => DateTimeRaw = Format(value);
        }

        public string? TimeZone { get; set; }

        /// <summary>RFC 3339, as the REST API writes and reads date-times.</summary>
        internal static string? Format(DateTimeOffset? value) =>
            value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        internal static DateTimeOffset? Parse(string? value) =>
            value is null ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EventAttendee
    {
        public string? Email { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EventReminder
    {
        public string? Method { get; set; }
        public int? Minutes { get; set; }
    }
}
