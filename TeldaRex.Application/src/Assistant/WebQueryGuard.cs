using System.Text.RegularExpressions;

namespace TeldaRex.Application.Assistant;

/// <summary>Scrubs what the user confides to the assistant before it leaves the machine as a web search, and refuses
/// any URL that would carry it. Keeps the narrative ("savings account", "salaried, 30s") and drops amounts,
/// grouped numbers, masked account numbers and long digit runs (the model has those already).</summary>
public static partial class WebQueryGuard
{
    /// <summary>A URL is shareable only if it is plain HTTP(S) and its path, query string and fragment come through
    /// Clean unchanged — no amounts, grouped numbers, masked account numbers or runs of 5+ digits.</summary>
    public static bool IsSafeAddress(Uri uri)
    {
        if (uri.Scheme is not ("http" or "https")) return false;
        // Unescaping first means percent-encoded digits are checked too; "%2C" becomes a comma.
        var path = Uri.UnescapeDataString(uri.PathAndQuery + uri.Fragment);
        // Separators become spaces so word boundaries in the patterns fire, e.g. "/fd?amt=500000"
        // becomes "fd amt 500000".
        foreach (var c in "/?&=#+_-.") path = path.Replace(c, ' ');
        path = SpacesRegex().Replace(path, " ").Trim();
        // Any change made by Clean means sensitive content, so the address is refused.
        return Clean(path) == path;
    }

    public static string Clean(string query)
    {
        var cleaned = query;
        // Money runs before the unit pattern so "Rs 5 lakh" is removed as one piece.
        cleaned = MoneyRegex().Replace(cleaned, " ");
        cleaned = UnitRegex().Replace(cleaned, " ");
        cleaned = MaskedRegex().Replace(cleaned, " ");
        cleaned = GroupedRegex().Replace(cleaned, " ");
        cleaned = LongDigitsRegex().Replace(cleaned, " ");
        cleaned = SpacesRegex().Replace(cleaned, " ").Trim();
        // Output is capped at 200 characters after cleaning.
        return cleaned.Length > 200 ? cleaned[..200] : cleaned;
    }

    [GeneratedRegex(@"(?:₹|\bRs\.?|\bINR)\s*[\d,]+(?:\.\d+)?(?:\s*(?:lakh|lakhs|lac|crore|crores|cr|k|L))?\b|\b[\d,]+(?:\.\d+)?\s*(?:rupees|rs)\b", RegexOptions.IgnoreCase)]
    private static partial Regex MoneyRegex();

    [GeneratedRegex(@"\b\d+(?:\.\d+)?\s*(?:lakh|lakhs|lac|crore|crores|cr|k)\b", RegexOptions.IgnoreCase)]
    private static partial Regex UnitRegex();

    [GeneratedRegex(@"(?:[xX•*]{2,}\s*)\d{2,}")]
    private static partial Regex MaskedRegex();

    /// <summary>
    /// Matches both "5,00,000" and "500,000" groupings.
    /// </summary>
    [GeneratedRegex(@"\b\d{1,3}(?:,\d{2,3})+(?:\.\d+)?\b")]
    private static partial Regex GroupedRegex();

    [GeneratedRegex(@"\b\d{5,}\b")]
    private static partial Regex LongDigitsRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();
}
