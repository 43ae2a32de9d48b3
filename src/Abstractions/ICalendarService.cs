using CourierCli.Models;

namespace CourierCli.Abstractions;

/// <summary>
/// Abstraction over calendar APIs so Google and Microsoft implementations can be swapped independently.
/// </summary>
public interface ICalendarService
{
    /// <summary>List available calendars including shared ones.</summary>
    Task<List<CalendarInfo>> ListCalendarsAsync();

    /// <summary>Get events in a date range.</summary>
    Task<List<EventSummary>> GetEventsAsync(DateTime timeMin, DateTime timeMax, string calendarId = "primary", int maxResults = 250);

    /// <summary>Create a new event.</summary>
    Task<EventSummary> CreateEventAsync(
        string summary, DateTime start, DateTime end,
        string? location = null, string? description = null,
        IEnumerable<string>? attendees = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null);

    /// <summary>Update an existing event.</summary>
    Task<EventSummary> UpdateEventAsync(
        string eventId,
        string? summary = null,
        DateTime? start = null,
        DateTime? end = null,
        string? location = null,
        string? description = null,
        string calendarId = "primary",
        IReadOnlyList<int>? reminderMinutes = null);

    /// <summary>Delete an event.</summary>
    Task DeleteEventAsync(string eventId, string calendarId = "primary");

    /// <summary>Create an event from natural language text (Google Quick Add).</summary>
    Task<EventSummary> QuickAddAsync(string text, string calendarId = "primary");
}
