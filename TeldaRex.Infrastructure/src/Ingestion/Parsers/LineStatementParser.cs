/*
 * Turns the text lines of a statement PDF into an ExtractedStatement, driven by one ParserProfile
 * that supplies the bank, kind, labels and patterns. Parse reads header fields and balances
 * through the StatementText helpers, then picks card or bank row parsing by the profile kind. Both
 * row parsers treat a line as a row only if it has a parseable date within its first 40
 * characters. Bank rows carry a running balance that also decides the side of unlabelled amounts.
 * The row parsers and the reconciliation check append to one warnings list, which is returned on
 * the statement.
 */
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>
/// Date-anchored statement parser. Each *row* begins with a date; every amount is then classified by its
/// adjacent literal (<c>Dr</c>/<c>Cr</c>) or — for banks /cards that print unsuffixed columns — by column position.
/// Handles bank layouts and card layouts instead of assuming one fixed order.
/// </summary>
public sealed class LineStatementParser : IStatementParser
{
    public LineStatementParser(ParserProfile profile)
    {
        Profile = profile;
    }

    public ParserProfile Profile { get; }

    /// <summary>
    /// Accepts the document only when detection matched both the profile's bank and its statement
    /// kind.
    /// </summary>
    public bool CanParse(DetectionResult detection, PdfTextModel text) =>
        detection.Bank == Profile.Bank && detection.StatementKind == Profile.Kind;

    public ExtractedStatement Parse(DetectionResult detection, PdfTextModel text)
    {
        var lines = text.TextLines.ToList();
        var warnings = new List<string>();

        var account = StatementText.FindField(lines, Profile.AccountNumberPattern);
        var (periodStart, periodEnd) = FindPeriod(lines);
        var opening = StatementText.FindAmountField(lines, Profile.OpeningBalancePattern);
        var closing = StatementText.FindAmountField(lines, Profile.ClosingBalancePattern);

        // The same warnings list is handed to the row parsers so their messages reach the returned
        // statement.
        var transactions = Profile.IsCreditCard ? ParseCardRows(lines, warnings) : ParseBankRows(lines, warnings);

        var statement = new ExtractedStatement
        {
            AccountNumber = account,
            AccountName = StatementText.FindField(lines, @"(?:Account\s*Holders?|Customer\s*Name|Name)\s*:\s*([A-Z][A-Za-z .]{2,})"),
            InstitutionCode = Profile.InstitutionCode,
            BankName = Profile.BankDisplayName,
            Source = $"{Profile.BankDisplayName} {(Profile.IsCreditCard ? "card" : "account")} parser",
            AccountTypeHint = Profile.Kind.ToString(),
            Branch = StatementText.FindField(lines, @"Branch(?:\s*Name)?[:\s]+([A-Za-z0-9 ,.\-/]+)"),
            Ifsc = StatementText.FindField(lines, @"IFSC(?:\s*Code)?[:\s]+([A-Z]{4}0[A-Z0-9]{6})"),
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            OpeningBalance = opening,
            ClosingBalance = closing,
            Transactions = transactions,
            Warnings = warnings
        };

        // A mismatch beyond the 0.01 tolerance only adds a warning; the statement and its rows are
        // still returned.
        if (statement.BalanceReconciles(0.01m) == false)
        {
            warnings.Add("Opening + transactions does not equal closing balance; review the rows.");
        }

        return statement;
    }

    private (DateOnly? Start, DateOnly? End) FindPeriod(IReadOnlyList<string> lines)
    {
        if (Profile.PeriodPattern is null)
        {
            return (null, null);
        }

        var periodRegex = new Regex(Profile.PeriodPattern, RegexOptions.IgnoreCase);
        // The first line matching the period pattern decides the period; either side that
        // TryParseDate rejects becomes null.
        foreach (var line in lines)
        {
            var match = periodRegex.Match(line);
            if (match.Success)
            {
                return (StatementText.TryParseDate(match.Groups[1].Value), StatementText.TryParseDate(match.Groups[2].Value));
            }
        }

        return (null, null);
    }

    private static List<ExtractedTransaction> ParseBankRows(IReadOnlyList<string> lines, List<string> warnings)
    {
        var transactions = new List<ExtractedTransaction>();
        decimal? previousBalance = null;
        foreach (var raw in lines)
        {
            var start = StatementText.FirstDateOf(raw);
            // Lines without an early date are skipped. dateEnd marks where the date token stops,
            // so a dotted date like 25.09.2025 is not misread as the amount 25.09.
            if (start is not var (date, dateEnd))
            {
                continue;
            }

            var amounts = StatementText.Amounts(raw).Where(a => a.Index >= dateEnd).ToList();
            // A row needs at least one movement plus a balance, so lines with a single amount are
            // dropped.
            if (amounts.Count < 2)
            {
                continue;
            }

            // The last amount on the row is the running balance; every earlier one is a candidate
            // movement.
            var balance = amounts[^1].Value;
            decimal? debit = null, credit = null;
            var moves = amounts[..^1].ToList();
            // The first DR- or CR-suffixed movement alone decides the side. When none has a
            // suffix, FirstOrDefault yields a default tuple whose null suffix falls through to the
            // positional rules.
            var explicitColumn = moves.FirstOrDefault(a => a.Suffix is "DR" or "CR");
            if (explicitColumn.Suffix == "DR")
            {
                debit = explicitColumn.Value;
            }
            else if (explicitColumn.Suffix == "CR")
            {
                credit = explicitColumn.Value;
            }
            else if (moves.Count == 1)
            {
                // A single unsuffixed movement is a credit when the running balance rose.
                if (previousBalance is decimal prior && balance > prior)
                {
                    // Example: previous balance 1,000.00 and a row with 250.00 then 1,250.00 gives
                    // a credit of 250.00. On the first row there is no previous balance, so the
                    // amount is a debit.
                    credit = moves[0].Value;
                }
                else
                {
                    debit = moves[0].Value;
                }
            }
            else
            {
                // Withdrawal / Deposit / Balance layout.
                if (moves[^2].Value != 0)
                {
                    // The second-last movement is the withdrawal column and the last is the
                    // deposit, with zero meaning an empty column. For example, 0.00 500.00
                    // 10,500.00 gives only a credit of 500.00, and any earlier amounts are
                    // ignored.
                    debit = moves[^2].Value;
                }

                if (moves[^1].Value != 0)
                {
                    credit = moves[^1].Value;
                }
            }

            // The description stops at the first amount after the date, which may come before the
            // movement actually used.
            var description = DescriptionBetween(raw, dateEnd, amounts[0].Index);
            transactions.Add(new ExtractedTransaction { Date = date, Description = description, Debit = debit, Credit = credit, Balance = balance });
            // Each kept row sets the balance that the next single-movement row is compared
            // against.
            previousBalance = balance;
        }

        if (transactions.Count == 0)
        {
            warnings.Add("No bank transaction rows recognized.");
        }

        return transactions;
    }

    private static List<ExtractedTransaction> ParseCardRows(IReadOnlyList<string> lines, List<string> warnings)
    {
        var transactions = new List<ExtractedTransaction>();
        foreach (var raw in lines)
        {
            var start = StatementText.FirstDateOf(raw);
            if (start is not var (date, dateEnd))
            {
                continue;
            }

            var amounts = StatementText.Amounts(raw).Where(a => a.Index >= dateEnd).ToList();
            // Unlike bank rows, a single amount is enough because card rows carry no running
            // balance.
            if (amounts.Count == 0)
            {
                continue;
            }

            // Card rows end with the transaction amount.
            var main = amounts[^1];
            // Only a CR suffix marks a credit; unsuffixed and DR amounts become debits, and
            // Balance stays unset.
            var isCredit = main.Suffix == "CR";
            transactions.Add(new ExtractedTransaction
            {
                Date = date,
                Description = DescriptionBetween(raw, dateEnd, main.Index),
                Debit = isCredit ? null : main.Value,
                Credit = isCredit ? main.Value : null
            });
        }

        if (transactions.Count == 0)
        {
            warnings.Add("No card transaction rows recognized.");
        }

        return transactions;
    }

    /// <summary>Text between the end of the leading date and the first monetary amount.</summary>
    private static string DescriptionBetween(string line, int afterDate, int firstAmountIndex)
    {
        // Both offsets are clamped to the line length. If the amount starts at or before the end
        // of the date, the rest of the line after the date is used instead.
        var end = Math.Min(firstAmountIndex, line.Length);
        var from = Math.Min(afterDate, line.Length);
        return end <= from ? line[from..].Trim() : line[from..end].Trim();
    }
}
