/*
 * Maps calendar operations onto Microsoft Graph for the signed-in user, converting between Graph
 * events and the shared EventSummary model. Listing reads a calendar view bounded by a UTC time
 * window. Creating and updating send wall-clock times tagged with the machine's local time zone
 * id. Every event returned from Graph passes through ToEventSummary, which turns Graph's date-time
 * and zone pairs into offsets, or into dates for all-day events, and folds free/busy status into
 * three strings. The calendar id "primary" or an empty string selects the default calendar.
 */
using CourierCli.Abstractions;
using CourierCli.Models;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace CourierCli.Providers.Microsoft;

public class MicrosoftCalendarService : ICalendarService
{
    private readonly GraphServiceClient _graph;

    public MicrosoftCalendarService(GraphServiceClient graph) => _graph = graph;

    /// <summary>
    /// Missing ids and names become empty strings, the third CalendarInfo argument is passed as
    /// null, and only Graph's default flag marks the primary calendar.
    /// </summary>
    public async Task<List<CalendarInfo>> ListCalendarsAsync()
    {
        var result = await _graph.Me.Calendars.GetAsync();
        if (result?.Value is null) return [];

        return result.Value.Select(c => new CalendarInfo(
            c.Id ?? "",
            c.Name ?? "",
            null,
            c.IsDefaultCalendar ?? false)).ToList();
    }

    public async Task<List<EventSummary>> GetEventsAsync(
        DateTime timeMin, DateTime timeMax,
        string calendarId = "primary", int maxResults = 250)
    {
        // Bounds are converted to UTC and written with seven zero fractional digits and no offset
        // suffix. An Unspecified-kind value is treated as local, so 09:30 local at UTC+02:00
        // becomes 07:30:00.0000000.
        var startStr = timeMin.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.0000000");
        var endStr = timeMax.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.0000000");

        EventCollectionResponse? result;

        // "primary" and "" both mean the user's default calendar
        var isDefault = calendarId is "primary" or "";
        // The two branches differ only in the calendar they address, so keep their query options
        // in step when changing either one.
        if (isDefault)
        {
            result = await _graph.Me.CalendarView.GetAsync(config =>
            {
                config.QueryParameters.StartDateTime = startStr;
                config.QueryParameters.EndDateTime = endStr;
                // Top caps the page at maxResults, and only the first page of the response is
                // read.
                config.QueryParameters.Top = maxResults;
                config.QueryParameters.Orderby = ["start/dateTime"];
                config.QueryParameters.Select = ["id", "subject", "location", "bodyPreview",
                    "start", "end", "isAllDay", "showAs", "webLink", "attendees"];
            });
        }
        else
        {
            result = await _graph.Me.Calendars[calendarId].CalendarView.GetAsync(config =>
            {
                config.QueryParameters.StartDateTime = startStr;
                config.QueryParameters.EndDateTime = endStr;
                config.QueryParameters.Top = maxResults;
                config.QueryParameters.Orderby = ["start/dateTime"];
                config.QueryParameters.Select = ["id", "subject", "location", "bodyPreview",
                    "start", "end", "isAllDay", "showAs", "webLink", "attendees"];
            });
        }

        if (result?.Value is null) return [];

        // The requested calendarId, including "primary", is stamped on each summary.
        return result.Value.Select(e => ToEventSummary(e, calendarId)).ToList();
    }

    public async Task<EventSummary> CreateEventAsync(
        string summary, DateTime start, DateTime end,
        string? location = null, string? description = null,
        IEnumerable<string>? attendees = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null)
    {
        // Start and end are formatted as given, without UTC conversion, and labelled with the
        // local zone id, so a 14:00 input means 14:00 in this machine's zone.
        var tz = TimeZoneInfo.Local.Id;
        var evt = new Event
        {
            Subject = summary,
            Body = description is not null ? new ItemBody { ContentType = BodyType.Text, Content = description } : null,
            Start = new DateTimeTimeZone { DateTime = start.ToString("yyyy-MM-ddTHH:mm:ss"), TimeZone = tz },
            End = new DateTimeTimeZone { DateTime = end.ToString("yyyy-MM-ddTHH:mm:ss"), TimeZone = tz },
        };

        if (location is not null)
            evt.Location = new global::Microsoft.Graph.Models.Location { DisplayName = location };

        // Every attendee is added as required, with only an address and no display name.
        if (attendees is not null)
            evt.Attendees = attendees.Select(a => new Attendee
            {
                EmailAddress = new EmailAddress { Address = a },
                Type = AttendeeType.Required,
            }).ToList();

        ApplyReminder(evt, reminderMinutes);

        // A null reminder list leaves Graph's defaults in place; see ApplyReminder.
        Event? result;
        var isDefault = calendarId is "primary" or "";
        if (isDefault)
            result = await _graph.Me.Events.PostAsync(evt);
        else
            result = await _graph.Me.Calendars[calendarId].Events.PostAsync(evt);

        if (result is null) throw new InvalidOperationException("Failed to create event.");
        return ToEventSummary(result, calendarId);
    }

    /// <summary>
    /// Builds a sparse Event that holds only the non-null arguments, so the PATCH changes just
    /// those fields and leaves the rest as they are on the server.
    /// </summary>
    public async Task<EventSummary> UpdateEventAsync(
        string eventId, string? summary = null,
        DateTime? start = null, DateTime? end = null,
        string? location = null, string? description = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null)
    {
        var evt = new Event();

        if (summary is not null) evt.Subject = summary;
        if (description is not null) evt.Body = new ItemBody { ContentType = BodyType.Text, Content = description };
        if (location is not null) evt.Location = new global::Microsoft.Graph.Models.Location { DisplayName = location };
        ApplyReminder(evt, reminderMinutes);

        var tz = TimeZoneInfo.Local.Id;
        if (start is not null) evt.Start = new DateTimeTimeZone { DateTime = start.Value.ToString("yyyy-MM-ddTHH:mm:ss"), TimeZone = tz };
        if (end is not null) evt.End = new DateTimeTimeZone { DateTime = end.Value.ToString("yyyy-MM-ddTHH:mm:ss"), TimeZone = tz };

        var result = await _graph.Me.Events[eventId].PatchAsync(evt);

        if (result is null) throw new InvalidOperationException("Failed to update event.");
        return ToEventSummary(result, calendarId);
    }

    public async Task DeleteEventAsync(string eventId, string calendarId = "primary")
    {
        await _graph.Me.Events[eventId].DeleteAsync();
    }

    /// <summary>
    /// Because the method isn't async, it throws when called rather than returning a faulted task.
    /// </summary>
    public Task<EventSummary?> QuickAddAsync(string text, string calendarId = "primary")
    {
        // Microsoft Graph doesn't have natural language event creation.
        // Best-effort: user must use explicit CreateEvent instead.
        throw new NotSupportedException(
            "Microsoft Graph does not support natural language event creation. Use 'courier cal create' with explicit --start and --end instead.");
    }

    /// <summary>
    /// All-day events get date-only StartDate/EndDate strings with null Start/End, and timed events
    /// get the reverse. A missing subject becomes "(no title)", the full body is preferred over the
    /// preview, and attendees without an address are dropped.
    /// </summary>
    private static EventSummary ToEventSummary(Event evt, string calendarId)
    {
        var isAllDay = evt.IsAllDay ?? false;
        DateTimeOffset? startTime = null, endTime = null;
        string? allDayStart = null, allDayEnd = null;

        if (isAllDay)
        {
            // DateTime.Parse throws on text it can't read, unlike the TryParse used for timed
            // events.
            allDayStart = evt.Start?.DateTime is not null ? DateTime.Parse(evt.Start.DateTime).ToString("yyyy-MM-dd") : null;
            allDayEnd = evt.End?.DateTime is not null ? DateTime.Parse(evt.End.DateTime).ToString("yyyy-MM-dd") : null;
        }
        else
        {
            startTime = ParseGraphDateTime(evt.Start);
            endTime = ParseGraphDateTime(evt.End);
        }

        return new EventSummary(
            Id: evt.Id ?? "",
            CalendarId: calendarId,
            Summary: evt.Subject ?? "(no title)",
            Location: evt.Location?.DisplayName,
            Description: evt.Body?.Content ?? evt.BodyPreview,
            Start: startTime,
            End: endTime,
            AllDay: isAllDay,
            StartDate: allDayStart,
            EndDate: allDayEnd,
            Status: MapStatus(evt.ShowAs),
            HtmlLink: evt.WebLink,
            Attendees: evt.Attendees?.Select(a => a.EmailAddress?.Address).Where(e => e is not null).Cast<string>().ToList() ?? []);
    }

    /// <summary>
    /// Attaches the UTC offset that the named zone had at that moment, so daylight saving is
    /// respected: 09:00 in a zone at UTC+01:00 gives 09:00+01:00. Absent or unreadable text gives
    /// null. An empty zone name, or one unknown to this system, falls back to the local offset, and
    /// only TimeZoneNotFoundException is caught.
    /// </summary>
    private static DateTimeOffset? ParseGraphDateTime(DateTimeTimeZone? dt)
    {
        if (dt?.DateTime is null) return null;
        if (!DateTime.TryParse(dt.DateTime, out var parsed)) return null;

        if (!string.IsNullOrEmpty(dt.TimeZone))
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(dt.TimeZone);
                var offset = tz.GetUtcOffset(parsed);
                return new DateTimeOffset(parsed, offset);
            }
            catch (TimeZoneNotFoundException) { /* fall through to local timezone */ }
        }

        return new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed));
    }

    /// <summary>
    /// Only Free and Tentative keep their own value. Busy, out-of-office, working elsewhere, any
    /// other status and null all become "confirmed".
    /// </summary>
    private static string MapStatus(FreeBusyStatus? showAs) => showAs switch
    {
        FreeBusyStatus.Free => "free",
        FreeBusyStatus.Tentative => "tentative",
        FreeBusyStatus.Busy => "confirmed",
        FreeBusyStatus.Oof => "confirmed",
        FreeBusyStatus.WorkingElsewhere => "confirmed",
        _ => "confirmed"
    };

    /// <summary>
    /// A null list leaves the reminder untouched and an empty list turns it off. Otherwise the
    /// smallest value wins because the event carries a single reminder value, so [30, 10] sets 10
    /// minutes before start.
    /// </summary>
    private static void ApplyReminder(Event evt, IReadOnlyList<int>? reminderMinutes)
    {
        if (reminderMinutes is null) return;
        if (reminderMinutes.Count == 0)
        {
            evt.IsReminderOn = false;
            return;
        }
        evt.IsReminderOn = true;
        evt.ReminderMinutesBeforeStart = reminderMinutes.Min();
    }
}
