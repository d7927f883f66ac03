using System.Globalization;
using System.Text.RegularExpressions;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>Shared regex/date/amount helpers for statement text.</summary>
internal static partial class StatementText
{
    /// <summary>
    /// Formats are tried in order and the first success wins. The day may have one digit, but the
    /// month needs two digits or a three-letter name, so 5/09/2025 parses.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "d/MM/yyyy", "d-MM-yyyy", "d.MM.yyyy",
        "d/MM/yy", "d-MM-yy",
        "d MMM yyyy", "d-MMM-yyyy", "d MMM yy", "d-MMM-yy",
        "yyyy-MM-dd"
    ];

    /// <summary>Date-anchored line start.</summary>
    [GeneratedRegex(@"^\s*(\d{1,2}[-/.\s][A-Za-z0-9]{2,3}[-/.\s]\d{2,4})\b")]
    private static partial Regex LeadingDate();

    /// <summary>Any in-line date token (slash, hyphen or dot separated).</summary>
    [GeneratedRegex(@"\b(\d{1,2}[-/.](?:\d{1,2}|[A-Za-z]{3})[-/.]\d{2,4})\b")]
    private static partial Regex AnyDate();

    /// <summary>
    /// An amount needs exactly two decimals after a point, so 1,250.00 Cr matches with its suffix
    /// while a bare 1250 is not an amount.
    /// </summary>
    [GeneratedRegex(@"(-?[\d,]+\.\d{2})\s*(Cr|Dr|CR|DR)?", RegexOptions.IgnoreCase)]
    private static partial Regex Money();

    public static DateOnly? TryParseDate(string token)
    {
        token = token.Trim();
        foreach (var format in DateFormats)
        {
            if (DateOnly.TryParseExact(token, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike FirstDateOf, this matches only at the very start of the line and also allows spaces
    /// as separators.
    /// </summary>
    public static DateOnly? LeadingDateOf(string line)
    {
        var m = LeadingDate().Match(line);
        return m.Success ? TryParseDate(m.Groups[1].Value) : null;
    }

    /// <summary>First date token within the first ~40 chars, together with its end offset.</summary>
    public static (DateOnly Date, int End)? FirstDateOf(string line)
    {
        foreach (Match match in AnyDate().Matches(line))
        {
            // Date tokens starting after index 40 never anchor a row. A token TryParseDate
            // rejects, such as 31/02/2025, is skipped and the next one is tried.
            if (match.Index > 40)
            {
                break;
            }

            if (TryParseDate(match.Groups[1].Value) is { } d)
            {
                // The returned end offset lets callers ignore amounts that fall inside or before
                // the date.
                return (d, match.Index + match.Length);
            }
        }

        return null;
    }

    /// <summary>Money amounts in order, each paired with its literal Dr/Cr suffix (when present) and char index.</summary>
    public static IReadOnlyList<(decimal Value, string? Suffix, int Index)> Amounts(string line)
    {
        var result = new List<(decimal, string?, int)>();
        foreach (Match match in Money().Matches(line))
        {
            // Commas are stripped first, so Indian grouping such as 1,00,000.00 reads as
            // 100000.00.
            if (!decimal.TryParse(match.Groups[1].Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }

            // The suffix is upper-cased, so callers only need to compare against DR and CR.
            var suffix = match.Groups[2].Success ? match.Groups[2].Value.ToUpperInvariant() : null;
            result.Add((value, suffix, match.Index));
        }

        return result;
    }

    public static string? FindField(IEnumerable<string> lines, string pattern)
    {
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        foreach (var line in lines)
        {
            var match = regex.Match(line);
            // The pattern must have a capture group; a match without one is passed over.
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value.Trim();
            }
        }

        return null;
    }

    public static decimal? FindAmountField(IEnumerable<string> lines, string labelPattern)
    {
        var regex = new Regex(labelPattern, RegexOptions.IgnoreCase);
        foreach (var line in lines)
        {
            if (!regex.IsMatch(line))
            {
                continue;
            }

            var amounts = Amounts(line);
            if (amounts.Count > 0)
            {
                // Returns the last amount on the first labelled line that has any amount. For
                // example, Opening Balance 0.00 5,000.00 gives 5,000.00; labelled lines with no
                // amount are skipped.
                return amounts[^1].Value;
            }
        }

        return null;
    }
}
