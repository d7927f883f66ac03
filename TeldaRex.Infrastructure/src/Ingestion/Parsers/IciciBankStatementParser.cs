/*
 * Supplies the ICICI Bank details to the column-based parser it derives from: fixed bank identity
 * values, plus three regex searches over the whole statement text. The searches find the account
 * holder, the account number and the statement period. Each search returns null, or a pair of
 * nulls, when nothing matches.
 */
using System.Text.RegularExpressions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>Parser for ICICI Bank savings-account e-statements ("ACCOUNT HOLDERS" / "Opening Balance" / "Closing Balance").</summary>
public sealed class IciciBankStatementParser : ColumnBankStatementParser
{
    protected override BankProfile Bank => BankProfile.Icici;

    protected override string InstitutionCode => "ICICI_BANK";

    protected override string BankDisplayName => "ICICI Bank";

    protected override string? FindAccountHolder(string full)
    {
        // The capture runs to the end of the line because '.' does not cross a newline, so
        // whatever follows the label on that line is returned, trimmed.
        var m = Regex.Match(full, @"ACCOUNT\s*HOLDERS?\s*:?\s*(.+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    protected override string? FindAccountNumber(string full)
    {
        // Patterns are tried in order and the first hit wins. Each needs at least six digits or X
        // characters, so a masked number such as XXXXXX1234 is returned as printed.
        foreach (var pattern in new[]
        {
            @"A/c\s*(?:No\.?)?\s*([X\d]{6,})",
            @"Savings\s*Account\s*([X\d]{6,})",
            @"Account\s*Number\s*[:\s]*([X\d]{6,})",
            @"Account\s*No\.?\s*[:\s]*([X\d]{6,})"
        })
        {
            var m = Regex.Match(full, pattern, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return m.Groups[1].Value.Trim();
            }
        }

        return null;
    }

    protected override (DateOnly? start, DateOnly? end) FindPeriod(string full)
    {
        // ICICI prints "for the period " + start-date newline + "September 25, 2025 to October 24, 2025".
        var wide = Regex.Match(
            full,
            @"period\s+([A-Za-z]+\s+\d{1,2},?\s*\d{4})\s*(?:to|-|–|—)\s*([A-Za-z]+\s+\d{1,2},?\s*\d{4})",
            RegexOptions.IgnoreCase);
        if (wide.Success)
        {
            return (ParseLongDate(wide.Groups[1].Value), ParseLongDate(wide.Groups[2].Value));
        }

        // Falls back to numeric or short-month ranges such as 25-09-2025 to 24-10-2025. A side
        // that TryParseDate rejects comes back null while the other side may still be set.
        var generic = Regex.Match(
            full,
            @"(\d{1,2}[-/][A-Za-z0-9]{2,3}[-/]\d{2,4})\s*(?:to|-|–)\s*(\d{1,2}[-/][A-Za-z0-9]{2,3}[-/]\d{2,4})",
            RegexOptions.IgnoreCase);
        return generic.Success
            ? (StatementText.TryParseDate(generic.Groups[1].Value), StatementText.TryParseDate(generic.Groups[2].Value))
            : (null, null);
    }
}
