/*
 * Immutable record types that hold mail labels, calendars, calendar event summaries and mail
 * search criteria; they carry only data, with records supplying value equality.
 */
namespace CourierCli.Models;

public record LabelInfo(string Id, string Name, string Type);
public record CalendarInfo(string Id, string Summary, string? Description, bool Primary);
public record EventSummary(string Id, string? CalendarId, string? Summary, string? Location, string? Description,
    DateTimeOffset? Start, DateTimeOffset? End, bool AllDay, string? StartDate, string? EndDate,
    string? Status, string? HtmlLink, List<string> Attendees);
public record MailSearchFilter
{
    public string? From { get; init; }
    public string? To { get; init; }
    public string? Subject { get; init; }
    public DateTime? After { get; init; }
    public DateTime? Before { get; init; }
    public bool? IsUnread { get; init; }
    public string? Search { get; init; }
    public bool? HasAttachments { get; init; }
    /// <summary>
    /// Every criterion above stays null unless set in an object initializer, while MaxResults
    /// starts at 20 when not given.
    /// </summary>
    public int MaxResults { get; init; } = 20;
}
