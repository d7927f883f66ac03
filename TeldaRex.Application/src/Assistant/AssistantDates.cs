using System.Globalization;

namespace TeldaRex.Application.Assistant;

/// <summary>Reads the dates a model writes into tool arguments: ISO first, then the ways people write them.</summary>
public static class AssistantDates
{
    // Day before month, the Indian way, so 04/05/2025 is 4 May.
    private static readonly string[] WithYear =
        ["yyyy-MM-dd", "yyyy-M-d", "yyyy/M/d", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d MMM yyyy", "d MMMM yyyy",
         "d-MMM-yyyy", "d-MMM-yy", "MMM d yyyy", "MMMM d yyyy", "d MMM yy"];

    private static readonly string[] NoYear = ["d MMM", "d MMMM", "MMM d", "MMMM d", "d-MMM", "d/M"];

    /// <summary>
    /// Null for blank or unreadable text. A date without a year takes today's year, or last year
    /// when that would put it after today, since pasted rows and spends are in the past.
    /// </summary>
    public static DateOnly? Parse(string? text, DateOnly today)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim().TrimEnd('.').Replace(",", "");
        switch (s.ToLowerInvariant())
        {
            case "today": return today;
            case "yesterday": return today.AddDays(-1);
            case "tomorrow": return today.AddDays(1);
        }

        // A timestamp such as 2025-04-04T10:30:00 keeps its day.
        if (s.Length > 10 && s[10] == 'T') s = s[..10];
        if (DateOnly.TryParseExact(s, WithYear, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)) return d;
        // Read against a leap year: left to itself the parser fills in the machine's year, where 29 Feb fails.
        if (DateOnly.TryParseExact(s + " 2000", [.. NoYear.Select(f => f + " yyyy")], CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d))
        {
            // 29 Feb becomes 28 Feb in a year without it.
            var day = new DateOnly(today.Year, d.Month, Math.Min(d.Day, DateTime.DaysInMonth(today.Year, d.Month)));
            return day > today ? day.AddYears(-1) : day;
        }
        return null;
    }
}
