/*
 * Turns a stock-award PDF into a USD portfolio statement. CanParse requires two heading phrases.
 * Parse reads the company, account number and holder. It then matches each cleaned line against
 * Lot and makes an RSU vest trade whose price and cost basis are the per-share column. Rows
 * repeating a symbol, date and share count are skipped, and a warning is added when no lot
 * matched.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

public sealed partial class MorganStanleyParser : IEquityStatementParser
{
    public string BrokerName => "Morgan Stanley";

    public bool CanParse(PdfTextModel text)
    {
        string flat = Clean(text.FullText);
        return flat.Contains("Stock Awards", StringComparison.OrdinalIgnoreCase) &&
               flat.Contains("Summary of Stock", StringComparison.OrdinalIgnoreCase);
    }

    public ExtractedPortfolioStatement Parse(PdfTextModel text)
    {
        string full = Clean(text.FullText);
        // The company name becomes the security name of each lot, with a fixed fallback when it is
        // missing.
        string? planName = Field(full, @"Company:\s*(.+)");

        var result = new ExtractedPortfolioStatement
        {
            BrokerName = BrokerName,
            InstitutionCode = "MORGAN_STANLEY",
            StatementCurrency = "USD",
            SuggestedAccountType = AccountType.Equity,
            Source = "Morgan Stanley parser",
            AccountNumber = Field(full, @"Account Number:\s*(\S+)"),
            AccountHolder = HolderFromFirstLine(text),
        };

        // The key leaves out the lot number, so a second lot with the same symbol, date and shares
        // is dropped even if its lot id differs.
        var seen = new HashSet<(string Sym, DateOnly Date, decimal Shares)>();
        foreach (PdfTextLine line in text.Lines)
        {
            // The pattern is anchored at both ends, so lines are cleaned and trimmed first.
            Match m = Lot().Match(Clean(line.Text).Trim());
            if (!m.Success) continue;
            string symbol = m.Groups["sym"].Value;
            // Dates look like 15-Mar-2024, and a row whose date does not parse is skipped.
            if (!DateOnly.TryParseExact(m.Groups["date"].Value, "dd-MMM-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly vestDate))
            {
                continue;
            }

            decimal shares = Num(m.Groups["shares"].Value);
            decimal fmv = Num(m.Groups["pershare"].Value);
            if (!seen.Add((symbol, vestDate, shares))) continue;

            result.Trades.Add(new ExtractedTrade
            {
                TradeDate = vestDate,
                Type = TradeType.VestRsu,
                Kind = EquityRowKind.Trade,
                Symbol = symbol,
                SecurityName = planName ?? "Morgan Stanley Stock Awards",
                Quantity = shares,
                Price = fmv,
                Currency = "USD",
                Notes = "RSU vest",
                LotId = m.Groups["lot"].Value,
                AcquiredDate = vestDate,
                Term = m.Groups["term"].Value == "Long" ? LotTerm.LongTerm : LotTerm.ShortTerm,
                CostBasisPerShare = fmv,
            });
        }

        if (result.TradeCount == 0)
        {
            result.Warnings.Add("No Morgan Stanley RSU lots were recognised.");
        }

        return result;
    }

    /// <summary>
    /// Zero-width characters and the byte-order mark become spaces, and runs of spaces or tabs
    /// collapse to one. Newlines are kept.
    /// </summary>
    private static string Clean(string s) =>
        Regex.Replace(s.Replace('\u200B', ' ').Replace('\u200C', ' ').Replace('\u200D', ' ').Replace('\uFEFF', ' '), @"[ \t]+", " ");

    private static string? HolderFromFirstLine(PdfTextModel text)
    {
        PdfTextLine? line = text.Lines.FirstOrDefault(l => Clean(l.Text).Trim().Length > 0);
        if (line is null) return null;
        // The holder is the text before " Account " on the first non-blank line; "A B Account
        // Number: 1" gives "A B". Only 1 to 39 characters are accepted.
        string before = Regex.Split(Clean(line.Text).Trim(), @"\s+Account\s")[0].Trim();
        return before.Length is > 0 and < 40 ? before : null;
    }

    private static string? Field(string full, string pattern)
    {
        // Only the first match is used, and `.+` stops at a newline, so a field takes the rest of
        // its line.
        Match m = Regex.Match(full, pattern);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Commas and dollar signs are stripped, and unparsable text becomes 0.
    /// </summary>
    private static decimal Num(string s) =>
        decimal.TryParse(s.Replace(",", "").Replace("$", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0M;

    /// <summary>
    /// A row holds the symbol (2–6 capitals), the date, a lot number, Long or Short Term, a
    /// possibly negative gain, the basis, the per-share value, whole shares, the price and the
    /// value.
    /// </summary>
    [GeneratedRegex(@"^(?<sym>[A-Z]{2,6})\s+(?<date>\d{2}-[A-Za-z]{3}-\d{4})\s+(?<lot>\d+)\s+(?<term>Long|Short)\s+Term\s+-?\$(?<gain>[\d,]+\.\d{2})\s+\$(?<basis>[\d,]+\.\d{2})\s+\$(?<pershare>[\d,]+\.\d{2})\s+(?<shares>\d+)\s+\$(?<price>[\d,]+\.\d{2})\s+\$(?<value>[\d,]+\.\d{2})\s*$")]
    private static partial Regex Lot();
}
