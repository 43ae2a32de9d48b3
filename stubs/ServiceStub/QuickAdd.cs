// Stand-in for Google's servers: the text reading behind Calendar's quickAdd.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ServiceStub;

public static class QuickAdd
{
    /// <summary>
    /// Takes a date (today, tomorrow, a weekday or yyyy-mm-dd) and a time (HH:mm or noon) out of
    /// the text; the rest is the summary. A time alone is today, a date alone is an all-day event,
    /// and a timed event lasts one hour. Text with neither gives null.
    /// </summary>
    public static Event? Parse(string text, DateTime now)
    {
        DateTime? date = null;
        TimeSpan? time = null;
        var rest = new List<string>();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var lower = word.ToLowerInvariant();
            if (lower == "today")
                date = now.Date;
            else if (lower == "tomorrow")
                date = now.Date.AddDays(1);
            else if (Enum.TryParse<DayOfWeek>(lower, true, out var day) && !int.TryParse(lower, out _))
                date = now.Date.AddDays(((int)day - (int)now.DayOfWeek + 7) % 7);
            else if (DateTime.TryParseExact(lower, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                date = exact;
            else if (lower == "noon")
                time = TimeSpan.FromHours(12);
            else if (Regex.IsMatch(lower, @"^\d{1,2}:\d{2}$") && TimeSpan.TryParse(lower, CultureInfo.InvariantCulture, out var clock))
                time = clock;
            else
            {
                rest.Add(word);
                continue;
            }
            // A connecting word just before a date or a time goes with it.
            if (rest.Count > 0 && rest[^1].ToLowerInvariant() is "at" or "on")
                rest.RemoveAt(rest.Count - 1);
        }
        if (date == null && time == null)
            return null;

        var start = (date ?? now.Date) + (time ?? TimeSpan.Zero);
        return new Event
        {
            Summary = string.Join(' ', rest),
            AllDay = time == null,
            Start = new DateTimeOffset(start),
            End = new DateTimeOffset(time == null ? start.AddDays(1) : start.AddHours(1)),
            TimeZone = TimeZoneInfo.Local.Id,
        };
    }
}
