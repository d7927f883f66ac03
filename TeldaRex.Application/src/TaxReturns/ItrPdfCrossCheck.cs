using System.Globalization;
using System.Text.RegularExpressions;

namespace TeldaRex.Application.TaxReturns;

/// <summary>One confirmation line for the uploaded ITR PDF.</summary>
public sealed record TaxPdfCheckLine(string Field, string Expected, bool Ok);

/// <summary>
/// Cross-checks the confirmation (ITR acknowledgement) PDF against the computation the user
/// entered.
/// </summary>
public static partial class ItrPdfCrossCheck
{
    private static readonly CultureInfo Inr = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>Assessment-year start from text like "for Assessment Year 2025-26" -> 2025.</summary>
    public static int ParseAssessmentYearStart(string pdfText)
    {
        var match = AssessmentYear().Match(pdfText);
        // Returns 0 when no year pair is found or the digits fail to parse. Only the first match
        // in the text counts.
        return match.Success && int.TryParse(match.Groups[1].Value, out var start) ? start : 0;
    }

    /// <summary>
    /// <paramref name="figures"/> are the record's key amounts to look for; zero
    /// amounts are skipped because 0 cannot be told apart from an absent line item.
    /// </summary>
    public static IReadOnlyList<TaxPdfCheckLine> Build(
        string pdfText,
        string? pan,
        string formLabel,
        string ackNumber,
        IReadOnlyList<(string Field, decimal Rupees)> figures)
    {
        var lines = new List<TaxPdfCheckLine>();

        if (!string.IsNullOrWhiteSpace(pan))
        {
            // Takes the first PAN-shaped token in the text. If there is none, the result is an
            // empty string and the line fails. The pattern only matches uppercase.
            var found = Pan().Match(pdfText).Value;
            lines.Add(new TaxPdfCheckLine("PAN", pan, string.Equals(found, pan, StringComparison.OrdinalIgnoreCase)));
        }

        // Only the label's final digit is compared, and it is accepted as "ITRn", "ITR-n" or "ITR
        // n".
        if (formLabel.Length > 0 && char.IsDigit(formLabel[^1]))
        {
            var form = formLabel[^1];
            var ok = pdfText.Contains($"ITR{form}", StringComparison.OrdinalIgnoreCase)
                     || pdfText.Contains($"ITR-{form}", StringComparison.OrdinalIgnoreCase)
                     || pdfText.Contains($"ITR {form}", StringComparison.OrdinalIgnoreCase);
            lines.Add(new TaxPdfCheckLine("Form", formLabel, ok));
        }

        if (!string.IsNullOrWhiteSpace(ackNumber))
            lines.Add(new TaxPdfCheckLine("Acknowledgement no.", ackNumber,
                pdfText.Contains(ackNumber)));

        foreach (var (field, amount) in figures)
        {
            if (amount == 0) continue;

            // "N0" in en-IN uses Indian digit grouping with no decimals, so 12345678 is looked for
            // as "1,23,45,678". The value is formatted as given, without scaling.
            var rupees = amount.ToString("N0", Inr);
            lines.Add(new TaxPdfCheckLine(field, "₹" + rupees, pdfText.Contains(rupees)));
        }

        return lines;
    }

    /// <summary>
    /// The two-digit suffix is not checked against the start year, so any "20xx-yy" pair matches.
    /// </summary>
    [GeneratedRegex(@"\b(20\d{2})-(\d{2})\b")]
    private static partial Regex AssessmentYear();

    [GeneratedRegex(@"[A-Z]{5}\d{4}[A-Z]")]
    private static partial Regex Pan();
}
