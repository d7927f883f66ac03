/*
 * Supplies Axis Bank details to the column parser base: fixed bank identity values, three scans of
 * the full statement text for account holder, account number and statement period, and a test for
 * where the transaction table stops. Each scan returns the first match it finds, or null when
 * nothing matches.
 */
using System.Text.RegularExpressions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>
/// Axis Bank savings statement.
/// </summary>
public sealed class AxisBankStatementParser : ColumnBankStatementParser
{
    protected override BankProfile Bank => BankProfile.Axis;

    protected override string InstitutionCode => "AXIS_BANK";

    protected override string BankDisplayName => "Axis Bank";

    protected override string? FindAccountHolder(string full)
    {
        foreach (var raw in full.Split('\n'))
        {
            var line = raw.Trim();
            // Lines shorter than 6 or longer than 40 characters, or containing header keywords,
            // are skipped so that labels such as IFSC or PAN lines are never taken as the holder
            // name.
            if (line.Length is < 6 or > 40 || line.Contains("INR") || line.Contains("PAN") || line.Contains("IFSC") || line.Contains("BANK"))
            {
                continue;
            }

            // The holder is the first remaining line made of two to four all-capital words, each
            // at least two letters long.
            if (Regex.IsMatch(line, @"^[A-Z]{2,}(?:\s+[A-Z]{2,}){1,3}$"))
            {
                return line;
            }
        }

        return null;
    }

    protected override string? FindAccountNumber(string full)
    {
        // The "Account No" label is tried before "a/c no"; the value must be at least six digits
        // or masking X characters.
        foreach (var pattern in new[] { @"Account\s*No\.?\s*[:\s]*([X\d]{6,})", @"a/c\s*no\.?\s*([X\d]{6,})" })
        {
            var match = Regex.Match(full, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
        }

        return null;
    }

    protected override (DateOnly? start, DateOnly? end) FindPeriod(string full)
    {
        // The period is two day-month-year dates joined by "to", a hyphen or an en dash; each side
        // comes from TryParseDate on its own.
        var match = Regex.Match(full, @"(\d{1,2}[-/]\d{1,2}[-/]\d{2,4})\s*(?:to|-|–)\s*(\d{1,2}[-/]\d{1,2}[-/]\d{2,4})");
        if (!match.Success)
        {
            return (null, null);
        }

        return (StatementText.TryParseDate(match.Groups[1].Value), StatementText.TryParseDate(match.Groups[2].Value));
    }

    /// <summary>
    /// Any of these phrases marks the end of the transaction rows.
    /// </summary>
    protected override bool IsTableEnd(string text) =>
        text.Contains("Interest Earned", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("Legends used", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("Total for", StringComparison.OrdinalIgnoreCase);
}
