/*
 * Adapts the Google Calendar v3 client to the calendar service interface. Each public method sends
 * one or two API requests, and each one that returns events maps them into EventSummary records
 * through ToEventSummary. Local DateTime inputs become offset timestamps using the machine's local
 * time zone, and written start and end times carry that zone's id. Reminders go through
 * ApplyReminders, where null leaves them alone and a list replaces them.
 */
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using CourierCli.Abstractions;
using CourierCli.Models;

namespace CourierCli.Providers.Google;

public class GoogleCalendarService : ICalendarService
{
    private readonly CalendarService _calendar;

    public GoogleCalendarService(CalendarService calendar)
    {
        _calendar = calendar;
    }

    public async Task<List<CalendarInfo>> ListCalendarsAsync()
    {
        var response = await _calendar.CalendarList.List().ExecuteAsync();
        // A missing summary becomes an empty string and a missing primary flag becomes false.
        return response.Items.Select(c => new CalendarInfo(
            Id: c.Id,
            Summary: c.Summary ?? "",
            Description: c.Description,
            Primary: c.Primary ?? false
        )).ToList();
    }

    public async Task<List<EventSummary>> GetEventsAsync(DateTime timeMin, DateTime timeMax, string calendarId = "primary", int maxResults = 250)
    {
        var request = _calendar.Events.List(calendarId);
        // Each bound gets the local offset in force at its own instant, so a range crossing a
        // daylight-saving change uses two offsets. A DateTime of Utc kind with a nonzero local
        // offset makes the DateTimeOffset constructor throw.
        request.TimeMinDateTimeOffset = new DateTimeOffset(timeMin, TimeZoneInfo.Local.GetUtcOffset(timeMin));
        request.TimeMaxDateTimeOffset = new DateTimeOffset(timeMax, TimeZoneInfo.Local.GetUtcOffset(timeMax));
        // Only the first page of results is read, so at most maxResults events come back.
        request.MaxResults = maxResults;
        // Recurring events are expanded into single instances, which the API requires before it
        // allows ordering by start time.
        request.SingleEvents = true;
        request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

        var response = await request.ExecuteAsync();
        if (response.Items == null || response.Items.Count == 0)
            return [];

        return response.Items.Select(e => ToEventSummary(e, calendarId)).ToList();
    }

    public async Task<EventSummary> CreateEventAsync(
        string summary,
        DateTime start,
        DateTime end,
        string? location = null,
        string? description = null,
        IEnumerable<string>? attendees = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null)
    {
        var evt = new Event
        {
            Summary = summary,
            Location = location,
            Description = description,
            Start = new EventDateTime
            {
                DateTimeDateTimeOffset = new DateTimeOffset(start, TimeZoneInfo.Local.GetUtcOffset(start)),
                TimeZone = TimeZoneInfo.Local.Id
            },
            End = new EventDateTime
            {
                DateTimeDateTimeOffset = new DateTimeOffset(end, TimeZoneInfo.Local.GetUtcOffset(end)),
                TimeZone = TimeZoneInfo.Local.Id
            }
        };

        if (attendees != null)
        {
            // Each address becomes an attendee carrying only its email.
            evt.Attendees = attendees.Select(a => new EventAttendee { Email = a }).ToList();
        }

        // With null reminderMinutes the event keeps the calendar's default reminders.
        ApplyReminders(evt, reminderMinutes);

        var result = await _calendar.Events.Insert(evt, calendarId).ExecuteAsync();
        return ToEventSummary(result, calendarId);
    }

    public async Task<EventSummary> UpdateEventAsync(
        string eventId,
        string? summary = null,
        DateTime? start = null,
        DateTime? end = null,
        string? location = null,
        string? description = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null)
    {
        // The whole event is fetched first because Update replaces the stored event, so every
        // field not given here is sent back unchanged.
        var evt = await _calendar.Events.Get(calendarId, eventId).ExecuteAsync();

        // Null means keep the current value, while an empty string is written and clears the
        // field.
        if (summary != null) evt.Summary = summary;
        if (location != null) evt.Location = location;
        if (description != null) evt.Description = description;
        if (start.HasValue) evt.Start = new EventDateTime
        {
            DateTimeDateTimeOffset = new DateTimeOffset(start.Value, TimeZoneInfo.Local.GetUtcOffset(start.Value)),
            TimeZone = TimeZoneInfo.Local.Id
        };
        if (end.HasValue) evt.End = new EventDateTime
        {
            DateTimeDateTimeOffset = new DateTimeOffset(end.Value, TimeZoneInfo.Local.GetUtcOffset(end.Value)),
            TimeZone = TimeZoneInfo.Local.Id
        };

        ApplyReminders(evt, reminderMinutes);

        // The result reflects the event as the server stored it after the update.
        var result = await _calendar.Events.Update(evt, calendarId, eventId).ExecuteAsync();
        return ToEventSummary(result, calendarId);
    }

    public async Task DeleteEventAsync(string eventId, string calendarId = "primary")
    {
        await _calendar.Events.Delete(calendarId, eventId).ExecuteAsync();
    }

    public async Task<EventSummary> QuickAddAsync(string text, string calendarId = "primary")
    {
        // Google parses the free text into the event's title and time.
        var result = await _calendar.Events.QuickAdd(calendarId, text).ExecuteAsync();
        return ToEventSummary(result, calendarId);
    }

    private static EventSummary ToEventSummary(Event evt, string calendarId)
    {
        // All-day events carry a date in Start.Date instead of a timestamp, so either the two
        // offsets or the two dates are filled, never both; the API's end date for all-day events
        // is exclusive.
        var isAllDay = evt.Start?.Date != null;
        DateTimeOffset? start = null, end = null;

        if (!isAllDay)
        {
            start = evt.Start?.DateTimeDateTimeOffset;
            end = evt.End?.DateTimeDateTimeOffset;
        }

        // Missing title and status get "(no title)" and "confirmed", attendees without an email
        // are dropped, and a missing attendee list becomes empty.
        return new EventSummary(
            Id: evt.Id,
            CalendarId: calendarId,
            Summary: evt.Summary ?? "(no title)",
            Location: evt.Location,
            Description: evt.Description,
            Start: start,
            End: end,
            AllDay: isAllDay,
            StartDate: isAllDay ? evt.Start?.Date : null,
            EndDate: isAllDay ? evt.End?.Date : null,
            Status: evt.Status ?? "confirmed",
            HtmlLink: evt.HtmlLink,
            Attendees: evt.Attendees?.Select(a => a.Email).Where(e => e != null).Cast<string>().ToList() ?? []
        );
    }

    /// <summary>
    /// Null leaves the reminders untouched, and an empty list turns off defaults and leaves the
    /// event with no reminders. Otherwise each value becomes a popup, so [10, 60] gives popups 10
    /// and 60 minutes before the start.
    /// </summary>
    private static void ApplyReminders(Event evt, IReadOnlyList<int>? reminderMinutes)
    {
        if (reminderMinutes is null)
            return;

        if (reminderMinutes.Count == 0)
        {
            evt.Reminders = new Event.RemindersData
            {
                UseDefault = false,
                Overrides = []
            };
            return;
        }

        evt.Reminders = new Event.RemindersData
        {
            UseDefault = false,
            Overrides = reminderMinutes
                .Select(m => new EventReminder { Method = "popup", Minutes = m })
                .ToList()
        };
    }
}
