/*
 * Reads the broker's equity transaction statement PDF into INR trades. Lines are ordered by page
 * and then by descending Y, and each line that matches the full row pattern becomes one trade. The
 * line before a row, when it is not itself a row, can supply the trade date and the start of the
 * security name. The line after it can supply the rest of the name. Holder, client code and period
 * come from patterns over the full text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

/// <summary>
/// ICICI Securities "Equity Transaction Statement".
/// <para>
/// PDF rows are tokenised loosely: the calculation-type endpoints, exchange
/// order number and exchange trade number are dates/digits-joined glue that no
/// regex can split reliably across all rows, so the fee/tax/net tail and the
/// security name either side are recovered by suffix matching instead.
/// </para>
/// </summary>
public sealed partial class IciciSecuritiesParser : IEquityStatementParser
{
    public string BrokerName => "ICICI Securities";

    /// <summary>
    /// Both phrases must appear, matched case-insensitively.
    /// </summary>
    public bool CanParse(PdfTextModel text)
    {
        var p = text.FullText;
        return p.Contains("ICICI Securities", StringComparison.OrdinalIgnoreCase)
            && p.Contains("Equity Transaction Statement", StringComparison.OrdinalIgnoreCase);
    }

    public ExtractedPortfolioStatement Parse(PdfTextModel text)
    {
        var full = text.FullText;
        var stmt = new ExtractedPortfolioStatement
        {
            BrokerName = BrokerName,
            InstitutionCode = "ICICI_SECURITIES",
            StatementCurrency = "INR",
            SuggestedAccountType = AccountType.Equity,
            Source = "ICICI Securities parser",
            AccountHolder = FindHolder(full),
            AccountNumber = FindClientCode(full),
        };

        (stmt.PeriodStart, stmt.PeriodEnd) = FindPeriod(full);

        // The prev/next lookups below rely on this order to put the lines above and below a row
        // next to it.
        var lines = text.Lines
            .OrderBy(l => l.PageNumber).ThenByDescending(l => l.Y)
            .ToList();

        for (var i = 0; i < lines.Count; i++)
        {
            var curr = lines[i].Text.Trim();
            var data = DataLine().Match(curr);
            if (!data.Success) continue;

            var prev = i > 0 ? lines[i - 1].Text.Trim() : "";
            // A previous line that is itself a trade row belongs to another trade, so it supplies
            // neither a date nor a name.
            if (DataLine().IsMatch(prev)) prev = "";
            var next = i + 1 < lines.Count ? lines[i + 1].Text.Trim() : "";

            // A dd-mm-yyyy date on the previous line takes priority over the date inside the row.
            var dayText = FirstDate(prev) ?? data.Groups["date"].Value;
            var date = StatementText.TryParseDate(dayText);
            if (date is null) continue;

            // For example, previous "X 01-04-2024 01-04-2024 ABC", row name "LIMITED" and next "7
            // 10:15:00 10:15 EQ" give "ABC LIMITED EQ". A previous line without the
            // token-and-two-dates prefix is used whole.
            var name = Collapse($"{NameAfterDates(prev)} {data.Groups["name"].Value} {NameAfterTimes(next)}");

            // The ISIN is kept only when its optional group matched. It then becomes the Symbol;
            // otherwise the name is used, or "UNKNOWN" when the name is blank.
            var isin = data.Groups["isin"].Success && data.Groups["isin"].Value.Length == 12
                ? data.Groups["isin"].Value
                : null;

            // Only side "S" maps to Sell, and the pattern otherwise allows only B. Fees take the
            // brokerage column, Taxes the tax column and NetAmount the last column.
            stmt.Trades.Add(new ExtractedTrade
            {
                TradeDate = date.Value,
                Type = data.Groups["side"].Value == "S" ? TradeType.Sell : TradeType.Buy,
                Kind = EquityRowKind.Trade,
                Symbol = isin ?? (string.IsNullOrWhiteSpace(name) ? "UNKNOWN" : name),
                Isin = isin,
                SecurityName = string.IsNullOrWhiteSpace(name) ? isin ?? "Unknown" : name,
                Quantity = Num(data.Groups["qty"].Value),
                Price = Num(data.Groups["rate"].Value),
                Fees = Num(data.Groups["brok"].Value),
                Taxes = Num(data.Groups["tax"].Value),
                NetAmount = Num(data.Groups["net"].Value),
                Currency = "INR",
            });
        }

        if (stmt.Trades.Count == 0)
            stmt.Warnings.Add("No ICICI Securities trades were recognised.");

        return stmt;
    }

    private static string? FindHolder(string full)
    {
        // The holder is the capitalised text between "To," and "Registered Office", which may
        // cross a line break.
        var m = Regex.Match(full, @"To,\s*\n?\s*([A-Z][A-Z .]+?)\s+Registered Office",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string? FindClientCode(string full)
    {
        var m = Regex.Match(full, @"UNIQUE CLIENT CODE\s*:?\s*(\w+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static (DateOnly? start, DateOnly? end) FindPeriod(string full)
    {
        var m = Regex.Match(full,
            @"Equity Transaction Statement from\s+(\d{2}-[A-Za-z]{3}-\d{4})\s+to\s+(\d{2}-[A-Za-z]{3}-\d{4})",
            RegexOptions.IgnoreCase);
        // Each bound parses separately as dd-MMM-yyyy, so one bad date leaves only that end null.
        return m.Success ? (ParseLong(m.Groups[1].Value), ParseLong(m.Groups[2].Value)) : (null, null);
    }

    private static DateOnly? ParseLong(string s)
        => DateOnly.TryParseExact(s, "dd-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;

    private static string? FirstDate(string line)
    {
        var m = Regex.Match(line, @"\d{2}-\d{2}-\d{4}");
        return m.Success ? m.Value : null;
    }

    private static string NameAfterDates(string line)
        => Regex.Replace(line, @"^\S+\s+\d{2}-\d{2}-\d{4}\s+\d{2}-\d{2}-\d{4}\s*", "").Trim();

    /// <summary>
    /// Keeps only the text after a leading number and two clock times; a line without that shape
    /// adds nothing to the name.
    /// </summary>
    private static string NameAfterTimes(string line)
    {
        var m = Regex.Match(line, @"^\d+\s+\d{2}:\d{2}:\d{2}\s+\d{2}:\d{2}\s*(.*)$");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>
    /// Removes commas; text that still fails to parse becomes 0.
    /// </summary>
    private static decimal Num(string s)
        => decimal.TryParse(s.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    // {sett} {exch} {order} {trade} {dd-mm-yyyy} [ISIN] [name...] {S|B} qty rate total brok tax net
    [GeneratedRegex(@"^(?<sett>\d+)\s+(?<exch>NSE|BSE)\s+(?<order>\d+)\s+(?<trade>\d+)\s+(?<date>\d{2}-\d{2}-\d{4})\s+(?:(?<isin>IN[A-Z0-9]{10})\s+)?(?:(?<name>.+?)\s+)?(?<side>[BS])\s+(?<qty>[\d,]+)\s+(?<rate>[\d,]+\.\d+)\s+(?<total>[\d,]+\.\d+)\s+(?<brok>[\d,]+\.\d+)\s+(?<tax>[\d,]+\.\d+)\s+(?<net>[\d,]+\.\d+)\s*$")]
    private static partial Regex DataLine();
}
