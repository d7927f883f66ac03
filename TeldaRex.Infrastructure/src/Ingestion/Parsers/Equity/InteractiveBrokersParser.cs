/*
 * Turns the broker's transaction history PDF text into stock trades and dividends, one line at a
 * time. A line that starts with an ISO date sets a running date, and later trade or dividend lines
 * take that date. Rows seen before any dated line are therefore dropped. Each line is tried first
 * as a buy/sell row and, only if that fails, as a dividend row.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

/// <summary>Interactive Brokers Transaction History → stock trades and dividends.</summary>
public sealed partial class InteractiveBrokersParser : IEquityStatementParser
{
    public string BrokerName => "Interactive Brokers";

    /// <summary>
    /// All three phrases must appear, matched case-insensitively.
    /// </summary>
    public bool CanParse(PdfTextModel text)
    {
        var p = text.FullText;
        return p.Contains("Transaction History", StringComparison.OrdinalIgnoreCase)
            && p.Contains("Price Currency", StringComparison.OrdinalIgnoreCase)
            && p.Contains("Commission", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No holder, account number or period is read from this format. SuggestedAccountType is set to
    /// Equity; the currency is USD.
    /// </summary>
    public ExtractedPortfolioStatement Parse(PdfTextModel text)
    {
        var stmt = new ExtractedPortfolioStatement
        {
            BrokerName = BrokerName,
            InstitutionCode = "INTERACTIVE_BROKERS",
            StatementCurrency = "USD",
            SuggestedAccountType = AccountType.Equity,
            Source = "Interactive Brokers parser",
        };
        // Stays null until a dated line is seen, then applies to every later line until the next
        // dated line replaces it.
        DateOnly? currentDate = null;
        foreach (var line in text.Lines)
        {
            var t = line.Text.Trim();
            // "2025-09-30 19:44:59 USD Buy ALNY ..."
            var leadDate = LeadingDate().Match(t);
            // The date is updated before the row tests, so a line that both starts with a date and
            // holds a trade uses its own date.
            if (leadDate.Success && DateOnly.TryParse(leadDate.Groups["date"].Value, CultureInfo.InvariantCulture, out var d))
                currentDate = d;

            // Quantity and commission are stored as absolute values, while price and net keep
            // their signs. The currency comes from the row itself.
            var trade = BuySell().Match(t);
            if (trade.Success && currentDate is { } date)
            {
                stmt.Trades.Add(new ExtractedTrade
                {
                    TradeDate = date,
                    Type = trade.Groups["side"].Value.Equals("Sell", StringComparison.OrdinalIgnoreCase) ? TradeType.Sell : TradeType.Buy,
                    Kind = EquityRowKind.Trade,
                    Symbol = trade.Groups["sym"].Value,
                    SecurityName = trade.Groups["sym"].Value,
                    Quantity = Math.Abs(Num(trade.Groups["qty"].Value)),
                    Price = Num(trade.Groups["price"].Value),
                    Fees = Math.Abs(Num(trade.Groups["comm"].Value)),
                    NetAmount = Num(trade.Groups["net"].Value),
                    Currency = trade.Groups["ccy"].Value,
                    Notes = "IB",
                });
                // Stops a line already taken as a trade from also being tested as a dividend.
                continue;
            }

            // Dividend rows have three dash placeholders, then gross, a dash and net. The net
            // amount is stored in Quantity, and the currency is fixed to USD.
            var div = Dividend().Match(t);
            if (div.Success && currentDate is { } divDate)
            {
                stmt.Trades.Add(new ExtractedTrade
                {
                    TradeDate = divDate,
                    Type = TradeType.Dividend,
                    Kind = EquityRowKind.Dividend,
                    Symbol = div.Groups["sym"].Value,
                    SecurityName = div.Groups["sym"].Value,
                    Quantity = Num(div.Groups["net"].Value),
                    Currency = "USD",
                    Notes = "IB dividend",
                });
            }
        }

        if (stmt.TradeCount == 0)
            stmt.Warnings.Add("No Interactive Brokers trades were recognised.");

        return stmt;
    }

    /// <summary>"-" means absent.</summary>
    private static decimal Num(string s)
        => s == "-" ? 0m : decimal.TryParse(s.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    [GeneratedRegex(@"^(?<date>\d{4}-\d{2}-\d{2})\b")]
    private static partial Regex LeadingDate();

    /// <summary>
    /// The line must end with qty, price, a three-letter currency, gross, commission (a number or
    /// "-") and net. For example, "Buy ABC 10 250.00 USD -2500.00 -1.00 -2501.00" gives quantity
    /// 10, fee 1.00 and net -2501.00.
    /// </summary>
    [GeneratedRegex(@"(?<side>Buy|Sell)\s+(?<sym>[A-Z0-9.]+)\s+(?<qty>-?[\d,]+\.?\d*)\s+(?<price>-?[\d,]+\.?\d*)\s+(?<ccy>[A-Z]{3})\s+(?<gross>-?[\d,]+\.?\d*)\s+(?<comm>-?[\d,]+\.?\d*|-)\s+(?<net>-?[\d,]+\.?\d*)\s*$")]
    private static partial Regex BuySell();

    [GeneratedRegex(@"Dividend\s+(?<sym>[A-Z0-9.]+)\s+-\s+-\s+-\s+(?<gross>-?[\d.]+)\s+-\s+(?<net>-?[\d.]+)\s*$")]
    private static partial Regex Dividend();
}
