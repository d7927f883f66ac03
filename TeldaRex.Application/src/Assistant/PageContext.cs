namespace TeldaRex.Application.Assistant;

/// <summary>
/// What the user is looking at when they open the assistant - what 'this', 'here' and 'that
/// account' mean. The page publishes it; the assistant reads it when it builds the prompt.
/// </summary>
public sealed record PageContext(string Page, string? Account = null, DateOnly? From = null, DateOnly? To = null, string? Detail = null)
{
    /// <summary>
    /// Parts are joined with " · ", e.g. "Accounts · Savings · 1 Apr 2025 to 31 Mar 2026"; blank
    /// account or detail is left out rather than leaving an empty segment.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string> { Page };
        if (!string.IsNullOrWhiteSpace(Account))
        {
            parts.Add(Account);
        }

        // A full range is shown only when both ends are set; a single end is labelled "from" or
        // "to" so an open range is not read as one day.
        if (From is { } f && To is { } t)
        {
            // The dates use the current culture, so month names follow the device locale.
            parts.Add($"{f:d MMM yyyy} to {t:d MMM yyyy}");
        }
        else if (From is { } f2)
        {
            parts.Add($"from {f2:d MMM yyyy}");
        }
        else if (To is { } t2)
        {
            parts.Add($"to {t2:d MMM yyyy}");
        }

        if (!string.IsNullOrWhiteSpace(Detail))
        {
            parts.Add(Detail);
        }

        return string.Join(" · ", parts);
    }
}
