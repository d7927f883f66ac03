/*
 * Parses a US stock transaction PDF into a USD statement. Header fields come from regexes over the
 * full text. Each line matching Row is mapped by its type code: buys and sells carry the USD
 * amount as quantity at price 1, dividends are cash rows at price 0, and other codes become
 * Unknown cash rows. Every row's NetAmount equals its quantity.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

/// <summary>
/// Vested US stock service (DriveWealth-backed) — simple tuple rows:
/// <c>date time  TYPE  amount  balance  &lt;Security&gt; &lt;Market|dash&gt;</c>
/// (e.g. <c>2025-05-06 11:06:58 PM SPUR 56.55 0.00 AMZN Market Buy</c>). The
/// amount is positive when units are bought and negative when sold.
/// The statement carries no per-unit price, so buys and sells are recorded with
/// the USD amount as quantity and a <see cref="ExtractedTrade.Price"/> of one.
/// </summary>
public sealed partial class VestedParser : IEquityStatementParser
{
    public string BrokerName => "Vested";

    /// <summary>
    /// One marker phrase is enough on its own; otherwise two other phrases must both appear.
    /// </summary>
    public bool CanParse(PdfTextModel text) =>
        text.FullText.Contains("DriveWealth", StringComparison.OrdinalIgnoreCase) ||
        (text.FullText.Contains("Vested", StringComparison.OrdinalIgnoreCase) &&
         text.FullText.Contains("Amount (in USD)", StringComparison.OrdinalIgnoreCase));

    public ExtractedPortfolioStatement Parse(PdfTextModel text)
    {
        string full = text.FullText;
        var result = new ExtractedPortfolioStatement
        {
            BrokerName = BrokerName,
            InstitutionCode = "VESTED",
            StatementCurrency = "USD",
            SuggestedAccountType = AccountType.Equity,
            Source = "Vested parser",
            AccountHolder = Field(full, @"Name\s+(.+)"),
            AccountNumber = Field(full, @"DriveWealth Account Number\s+(\S+)"),
        };

        foreach (PdfTextLine line in text.Lines)
        {
            // Row is anchored at both ends, so the line is trimmed first.
            Match m = Row().Match(line.Text.Trim());
            if (!m.Success) continue;
            // Only the ISO date is parsed, and the time of day is dropped.
            if (!DateOnly.TryParse(m.Groups["date"].Value, CultureInfo.InvariantCulture, out DateOnly date)) continue;

            string type = m.Groups["type"].Value.ToUpperInvariant();
            decimal amount = Num(m.Groups["amt"].Value);
            string comment = m.Groups["comment"].Value; // "AMZN Market Buy" / "Amazon.Com, Inc. Market Dividend Tax"
            (string security, string note) = SplitComment(comment);

            switch (type)
            {
                case "SPUR":
                case "BUY":
                    result.Trades.Add(Make(date, TradeType.Buy, EquityRowKind.Trade, security, amount, 1M, "Vested fractional (amount in USD)"));
                    break;
                case "SSAL":
                case "SELL":
                    // Sell amounts are negative in the statement, so Math.Abs keeps the quantity
                    // positive.
                    result.Trades.Add(Make(date, TradeType.Sell, EquityRowKind.Trade, security, Math.Abs(amount), 1M, "Vested fractional (amount in USD)"));
                    break;
                case "DIV":
                    // The dividend amount keeps its sign as given.
                    result.Trades.Add(Make(date, TradeType.Dividend, EquityRowKind.Cash, security, amount, 0M, "Dividend"));
                    break;
                default:
                    // An unrecognised type keeps its upper-cased code as the note.
                    result.Trades.Add(Make(date, TradeType.Unknown, EquityRowKind.Cash, security, amount, 0M, type));
                    break;
            }
        }

        if (result.TradeCount == 0)
        {
            result.Warnings.Add("No Vested trades were recognised.");
        }
        return result;
    }

    /// <summary>
    /// NetAmount copies qty, so a sell's net amount is its absolute USD amount.
    /// </summary>
    private static ExtractedTrade Make(DateOnly date, TradeType type, EquityRowKind kind, string security,
        decimal qty, decimal price, string note) =>
        new()
        {
            TradeDate = date, Type = type, Kind = kind, Symbol = security, SecurityName = security,
            Quantity = qty, Price = price, NetAmount = qty, Currency = "USD", Notes = note,
        };

    /// <summary>"Amazon.Com, Inc. Market Sell" → ("Amazon.Com, Inc.", "Market Sell").</summary>
    private static (string Security, string Note) SplitComment(string comment)
    {
        // "AMZN Market Buy" gives ("AMZN", "Market Buy"). "Amazon.Com, Inc. Market Dividend Tax"
        // gives "Amazon.Com, Inc. Market" as the security, since only the tag is cut. With no tag,
        // the whole trimmed comment is the security.
        string[] tags = { "Market Buy", "Market Sell", "Dividend Tax", "Dividend", "Deposit", "Withdrawal" };
        foreach (string tag in tags)
        {
            if (comment.EndsWith(tag, StringComparison.OrdinalIgnoreCase))
            {
                return (comment[..^tag.Length].Trim(), tag);
            }
        }
        return (comment.Trim(), "");
    }

    private static string? Field(string full, string pattern)
    {
        Match m = Regex.Match(full, pattern);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Only commas are stripped, and unparsable text becomes 0.
    /// </summary>
    private static decimal Num(string s) =>
        decimal.TryParse(s.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : Decimal.Zero;

    /// <summary>
    /// A row holds an ISO date, a 12-hour time, an uppercase type code, a signed amount and a
    /// balance. All the remaining text is the comment.
    /// </summary>
    [GeneratedRegex(@"^(?<date>\d{4}-\d{2}-\d{2})\s+\d{1,2}:\d{2}:\d{2}\s+[AP]M\s+(?<type>[A-Z]+)\s+(?<amt>-?[\d,]+\.?\d*)\s+(?<bal>-?[\d,]+\.?\d*)\s+(?<comment>.+)$")]
    private static partial Regex Row();
}
