using System;

namespace CourierCli.Helpers;

public static class DateTimeHelpers
{
    /// <summary>
    /// Gets today's date range (start of day to end of day, local timezone).
    /// </summary>
    public static (DateTime Start, DateTime End) GetTodayRange()
    {
        var today = DateTime.Today;
        // End is exclusive midnight of the next day, so callers should test time < End.
        return (today, today.AddDays(1));
    }

    /// <summary>
    /// Gets this week's date range (Monday start to Sunday end based on ISO 8601 week).
    /// </summary>
    public static (DateTime Start, DateTime End) GetWeekRange()
    {
        var today = DateTime.Today;
        // DayOfWeek counts Sunday as 0, so Sunday maps to 6 days after Monday; on a Sunday the
        // range starts six days back.
        var dayOfWeek = (int)today.DayOfWeek;
        // ISO 8601: Monday = 1, Sunday = 7 (or 0 in .NET)
        var daysFromMonday = dayOfWeek == 0 ? 6 : dayOfWeek - 1;

        var startOfWeek = today.AddDays(-daysFromMonday);
        // Exclusive end: a Wednesday gives Monday 00:00 to the following Monday 00:00.
        var endOfWeek = startOfWeek.AddDays(7);

        return (startOfWeek, endOfWeek);
    }

    /// <summary>
    /// Parses a date string in various formats (ISO 8601, YYYY-MM-DD, etc.)
    /// </summary>
    public static DateTime ParseDate(string input)
    {
        // TryParse follows the current culture, so an ambiguous form like 03/04 reads differently
        // per machine; ISO input is read the same everywhere.
        if (DateTime.TryParse(input, out var result))
            return result;

        throw new ArgumentException($"Cannot parse date: '{input}'. Use format like '2026-02-28' or '2026-02-28 14:00'.");
    }

    /// <summary>
    /// Parses a datetime string in ISO 8601 or local format.
    /// </summary>
    public static DateTimeOffset ParseDateTimeOffset(string input)
    {
        // Input without an offset takes the local zone's offset.
        if (DateTimeOffset.TryParse(input, out var result))
            return result;

        throw new ArgumentException($"Cannot parse datetime: '{input}'. Use ISO 8601 format.");
    }

    /// <summary>
    /// Formats a DateTimeOffset for display to the user (local time).
    /// </summary>
    public static string FormatForDisplay(DateTimeOffset? dto)
    {
        if (dto == null) return "";
        // Null yields an empty string rather than throwing, so table output keeps its columns.
        return dto.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Formats a date string for display.
    /// </summary>
    public static string FormatDateForDisplay(string? dateStr)
    {
        if (string.IsNullOrEmpty(dateStr)) return "";
        return dateStr;
    }

    /// <summary>
    /// Parses a relative duration string like "1d", "2w", "3h", "1m" into a TimeSpan.
    /// Suffixes: d = days, w = weeks, m = months (30 days), h = hours.
    /// </summary>
    public static TimeSpan ParseDuration(string input)
    {
        // Two characters at least: one digit and one suffix.
        if (string.IsNullOrWhiteSpace(input) || input.Length < 2)
            throw new ArgumentException($"Invalid duration: '{input}'. Use format like '2d', '1w', '3h', or '1m'.");

        // The suffix is case-sensitive; "2D" throws.
        char suffix = input[^1];
        // Zero, negatives and values such as "1.5d" are rejected here.
        if (!int.TryParse(input[..^1], out int value) || value <= 0)
            throw new ArgumentException($"Invalid duration: '{input}'. Number must be a positive integer.");
        // Months are a fixed 30 days; "2m" is 60 days. Large values can overflow int in the
        // multiply or exceed TimeSpan range.
        return suffix switch
        {
            'h' => TimeSpan.FromHours(value),
            'd' => TimeSpan.FromDays(value),
            'w' => TimeSpan.FromDays(value * 7),
            'm' => TimeSpan.FromDays(value * 30),
            _ => throw new ArgumentException($"Invalid duration suffix '{suffix}'. Use 'h' (hours), 'd' (days), 'w' (weeks), or 'm' (months).")
        };
    }
}
