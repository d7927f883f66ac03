/*
 * Turns the broker's stock plan PDF text into a USD equity statement. Parse first fills the header
 * fields and reads the ending account value and the statement period from the full text. It then
 * scans a whitespace-flattened copy for plan buy and sell rows, and each text line for dated cash
 * rows. The period and valuation date must be set before ReadEsppActivity runs, because its rows
 * carry only a month and day. Warnings record when nothing was found, or when only value and cash
 * were found.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

/// <summary>
/// Fidelity NetBenefits ESPP year-end investment report (and the custom
/// transaction summary).
/// <para>
/// The year-end report carries the account value and headline cash lines,
/// not share-level trades; those live in the custom transaction summary pages.
/// When only the report is uploaded the parser records the account value
/// and warns.
/// </para>
/// </summary>
public sealed partial class FidelityStockPlanParser : IEquityStatementParser
{
    public string BrokerName => "Fidelity ESPP";

    /// <summary>
    /// Needs one of two provider markers and one of four report headings, all matched
    /// case-insensitively anywhere in the text.
    /// </summary>
    public bool CanParse(PdfTextModel text)
    {
        var p = text.FullText;
        return (p.Contains("Fidelity Stock Plan Services", StringComparison.OrdinalIgnoreCase)
                || p.Contains("NetBenefits", StringComparison.OrdinalIgnoreCase))
            && (p.Contains("YEAR-END INVESTMENT REPORT", StringComparison.OrdinalIgnoreCase)
                || p.Contains("INVESTMENT REPORT", StringComparison.OrdinalIgnoreCase)
                || p.Contains("Securities Bought & Sold", StringComparison.OrdinalIgnoreCase)
                || p.Contains("Custom transaction summary", StringComparison.OrdinalIgnoreCase));
    }

    public ExtractedPortfolioStatement Parse(PdfTextModel text)
    {
        var full = text.FullText;
        var stmt = new ExtractedPortfolioStatement
        {
            BrokerName = BrokerName,
            InstitutionCode = "FIDELITY",
            StatementCurrency = "USD",
            SuggestedAccountType = AccountType.Equity,
            Source = "Fidelity parser",
            AccountHolder = Holder(full),
            AccountNumber = Field(full, @"Participant Number:?\s*(\S+)")
                            ?? Field(full, @"Participant number \(last 4\):\s*(\S+)"),
        };

        // Takes the first "Ending Account Value as of" match and tolerates asterisks between the
        // date and the amount. For example, "as of December 31, 2024 * $12,345.67" gives 12345.67
        // valued on 2024-12-31. The value and the date are stored only together, and only when the
        // date parses.
        var endVal = Regex.Match(full, @"Ending Account Value as of\s+([A-Z][a-z]{2,}\s+\d{1,2},\s*\d{4})\s*\**\s*\$([\d,]+\.\d{2})");
        if (endVal.Success && TryLongDate(endVal.Groups[1].Value, out var valDate))
        {
            stmt.AccountValue = Num(endVal.Groups[2].Value);
            stmt.ValuationDate = valDate;
        }

        // Uses the first "Month d, yyyy - Month d, yyyy" range in the text; both ends must parse,
        // or neither is stored.
        var period = Period().Match(full);
        if (period.Success
            && TryLongDate(period.Groups["from"].Value, out var ps)
            && TryLongDate(period.Groups["to"].Value, out var pe))
        {
            stmt.PeriodStart = ps;
            stmt.PeriodEnd = pe;
        }

        ReadEsppActivity(full, stmt);

        foreach (var line in text.Lines)
        {
            var t = line.Text.Trim();

            // MMM-dd-yyyy amount, "Shareholder Dividend Payment" type line
            var cash = CashRow().Match(t);
            // Every matched cash row becomes a Dividend whatever its type text says. The dollar
            // amount goes in Quantity and the type text is both name and note; for example,
            // "$12.34 USD Mar-15-2024 ..." gives 12.34 on 2024-03-15.
            if (cash.Success && DateOnly.TryParseExact(cash.Groups["date"].Value, "MMM-dd-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                stmt.Trades.Add(new ExtractedTrade
                {
                    TradeDate = d,
                    Type = TradeType.Dividend,
                    Kind = EquityRowKind.Cash,
                    SecurityName = cash.Groups["type"].Value.Trim(),
                    Quantity = Num(cash.Groups["amt"].Value),
                    Currency = "USD",
                    Notes = cash.Groups["type"].Value.Trim(),
                });
            }
        }

        // The first warning needs both no value and no rows of any kind, cash rows included.
        // Otherwise the second one fires when TradeCount is zero.
        if (stmt.AccountValue is null && stmt.Trades.Count == 0)
            stmt.Warnings.Add("No Fidelity value or activity was recognised.");
        else if (stmt.TradeCount == 0)
            stmt.Warnings.Add("Fidelity summary has no share-level trades — recorded the account value and dividend cash only.");

        return stmt;
    }

    /// <summary>
    /// Rows carry only mm/dd, so the year comes from the period end, else the valuation date, else
    /// the current year. A row is skipped if its month or day is invalid, its quantity or price is
    /// not positive, or it repeats an earlier row's date, side, quantity and price.
    /// </summary>
    private static void ReadEsppActivity(string full, ExtractedPortfolioStatement statement)
    {
        // Collapse whitespace so wrapped rows line up for matching.
        var flat = Regex.Replace(full, @"\s+", " ");
        var seen = new HashSet<(DateOnly Date, string Side, decimal Qty, decimal Price)>();

        foreach (Match m in EsppRow().Matches(flat))
        {
            if (!int.TryParse(m.Groups["mm"].Value, out var mm)
                || !int.TryParse(m.Groups["dd"].Value, out var dd)
                || mm is < 1 or > 12)
            {
                continue;
            }

            // For example, with PeriodEnd 2025-01-31, row 12/15 has month 12 > 1 and is dated
            // 2024-12-15, while row 01/10 stays 2025-01-10.
            var anchor = statement.PeriodEnd ?? statement.ValuationDate;
            var year = anchor?.Year ?? DateTime.Today.Year;
            if (anchor is not null && mm > anchor.Value.Month)
            {
                year--; // a 12/mm purchase reported in a January statement
            }

            // Drops impossible days such as 02/30, or 02/29 in a non-leap year, before the
            // DateOnly constructor would throw.
            if (dd > DateTime.DaysInMonth(year, mm))
            {
                continue;
            }

            var date = new DateOnly(year, mm, dd);
            var side = m.Groups["side"].Value;
            var qty = Num(m.Groups["qty"].Value);
            var price = Num(m.Groups["price"].Value);
            // Num returns 0 for text it cannot parse, so this check also drops rows whose numbers
            // failed to parse.
            if (qty <= 0 || price <= 0) continue;
            if (!seen.Add((date, side, qty, price))) continue;

            // Only "Bought" counts as a purchase. Purchases become EsppPurchase, with the trade
            // date as the acquisition date and the price as the per-share cost basis; sales become
            // Sell with neither.
            var bought = side == "Bought";
            var cusip = m.Groups["cusip"].Value;
            var name = m.Groups["name"].Value.Trim();

            statement.Trades.Add(new ExtractedTrade
            {
                TradeDate = date,
                Type = bought ? TradeType.EsppPurchase : TradeType.Sell,
                Kind = EquityRowKind.Trade,
                Symbol = SymbolFor(cusip, name),
                SecurityName = Regex.Replace(name, @"\s+ESPP$", "", RegexOptions.IgnoreCase),
                Quantity = qty,
                Price = price,
                Currency = "USD",
                Notes = bought ? "ESPP purchase" : "ESPP sale",
                AcquiredDate = bought ? date : null,
                CostBasisPerShare = bought ? price : null,
            });
        }
    }

    // CUSIP 594918104 is Microsoft common stock.
    // Kept as a small map rather than guessing a ticker from a CUSIP.
    private static string? SymbolFor(string cusip, string name)
        => cusip == "594918104" || name.Contains("MICROSOFT", StringComparison.OrdinalIgnoreCase)
            ? "MSFT"
            : null;

    /// <summary>
    /// Returns the first line of 6 to 40 characters made of two to four all-capital words, skipping
    /// any line that contains one of the three listed words; returns null when no line fits.
    /// </summary>
    private static string? Holder(string full)
    {
        foreach (var line in full.Split('\n'))
        {
            var l = line.Trim();
            if (l.Length is < 6 or > 40) continue;
            if (Regex.IsMatch(l, @"^[A-Z]{2,}(?:\s+[A-Z]{2,}){1,3}$")
                && !l.Contains("FIDELITY") && !l.Contains("PLAN") && !l.Contains("INDIA"))
            {
                return l;
            }
        }
        return null;
    }

    /// <summary>
    /// Commas become spaces and one pass folds double spaces, so "Dec 31, 2024" becomes "Dec 31
    /// 2024". The four formats accept short or full month names with one- or two-digit days.
    /// </summary>
    private static bool TryLongDate(string s, out DateOnly date)
        => DateOnly.TryParseExact(s.Replace(",", " ").Replace("  ", " ").Trim(),
            ["MMM d yyyy", "MMMM d yyyy", "MMM dd yyyy", "MMMM dd yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Returns group 1 of the first match, trimmed, or null, so the caller can chain a fallback
    /// pattern with ??.
    /// </summary>
    private static string? Field(string full, string pattern)
    {
        var m = Regex.Match(full, pattern);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Removes commas and dollar signs; anything that still fails to parse becomes 0 instead of
    /// throwing.
    /// </summary>
    private static decimal Num(string s)
        => decimal.TryParse(s.Replace(",", "").Replace("$", ""), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var v) ? v : 0m;

    [GeneratedRegex(@"^\$(?<amt>[\d,]+\.\d{2})\s+USD\s+(?<date>[A-Z][a-z]{2}-\d{2}-\d{4})\s+(?<type>.+)$")]
    private static partial Regex CashRow();

    /// <summary>
    /// Works on the flattened text and matches "mm/dd NAME ESPP [9-character code] You Bought|Sold
    /// qty $price". The lazy name stops at the first word ESPP, and both numbers need a decimal
    /// point.
    /// </summary>
    [GeneratedRegex(@"\b(?<mm>\d{2})/(?<dd>\d{2})\s+(?<name>[A-Z][A-Z0-9 .&,'-]*?\bESPP)\s+(?:(?<cusip>[0-9A-Z]{9})\s+)?You\s+(?<side>Bought|Sold)\s+(?<qty>[\d,]+\.\d+)\s+\$(?<price>[\d,]+\.\d+)")]
    private static partial Regex EsppRow();

    [GeneratedRegex(@"(?<from>[A-Z][a-z]+ \d{1,2}, \d{4})\s*-\s*(?<to>[A-Z][a-z]+ \d{1,2}, \d{4})")]
    private static partial Regex Period();
}
