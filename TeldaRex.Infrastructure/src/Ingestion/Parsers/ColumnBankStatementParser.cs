/*
 * Turns the text lines of a tabular bank statement PDF into an ExtractedStatement by reading word
 * positions rather than plain text. Parse runs ParseTable, which takes the first header line it
 * finds and derives x-bands for each column from it. Each later line is split into cells by those
 * bands until a table-end line appears. Text-only rows are then attached to nearby posting rows,
 * and BuildTransactions walks the postings page by page, from higher Y to lower, chaining
 * balances. Account fields come from the subclass hooks, and a reconciliation check may add a
 * final warning.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>
/// Base for banks whose statements are tables. Plain text loses column position, so word positions
/// are used instead: each word's x decides its column, the x bands are read off the table header of
/// each statement, and wrapped lines are attached back to their transaction by their y position.
/// <para/>
/// Bank-specific behaviour — account fields, the statement period, where the table ends — is pushed
/// into small virtual hooks.
/// </summary>
public abstract partial class ColumnBankStatementParser : IStatementParser
{
    /// <summary>
    /// Compared with the detector's bank in CanParse; a subclass handles only statements detected
    /// as this bank.
    /// </summary>
    protected abstract BankProfile Bank { get; }
    /// <summary>
    /// Copied into ExtractedStatement.InstitutionCode.
    /// </summary>
    protected abstract string InstitutionCode { get; }
    /// <summary>
    /// Used as the bank name, in the Source label and in the no-rows warning.
    /// </summary>
    protected abstract string BankDisplayName { get; }

    // --- bank differences, expressed as hooks --------------------------------------------------

    protected abstract string? FindAccountHolder(string full);
    /// <summary>
    /// Like the other abstract Find hooks, it receives the whole statement text and returns null
    /// when nothing is found.
    /// </summary>
    protected abstract string? FindAccountNumber(string full);
    protected abstract (DateOnly? start, DateOnly? end) FindPeriod(string full);

    /// <summary>
    /// Takes the first whole word shaped like an IFSC: four capitals, a zero, then six capitals or
    /// digits. Returns null if no word matches.
    /// </summary>
    protected virtual string? FindIfsc(string full)
    {
        Match match = Regex.Match(full, @"\b([A-Z]{4}0[A-Z0-9]{6})\b");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The pattern captures what follows "Branch" or "Branch Name" plus a colon or spaces, up to
    /// the first character outside letters, digits, space and , . - /.
    /// </summary>
    protected virtual string? FindBranch(IEnumerable<string> lines)
    {
        return StatementText.FindField(lines, @"Branch(?:\s*Name)?\s*[:\s]+([A-Za-z0-9 ,.\-/]+)");
    }

    /// <summary>
    /// Receives trimmed line text. The first matching line stops the row loop, so lines after it on
    /// any page are never read.
    /// </summary>
    protected virtual bool IsTableEnd(string text)
    {
        // Summary / interest blocks follow the transactions and are not part of the table.
        return text.StartsWith("Total", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Account Related Other Information", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Interest Earned", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Legends used", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mode has no case in Columnize, so words in a Mode column end up in the narration.
    /// </summary>
    private enum Col { Date, Mode, Particulars, Deposit, Withdrawal, Balance, Ignored }

    public bool CanParse(DetectionResult detection, PdfTextModel text) =>
        detection.Bank == Bank && detection.StatementKind == StatementKind.BankAccount;

    /// <summary>
    /// Account fields come from the full text and the branch from TextLines, while the table comes
    /// from the positioned Lines.
    /// </summary>
    public ExtractedStatement Parse(DetectionResult detection, PdfTextModel text)
    {
        var warnings = new List<string>();
        var full = text.FullText;

        var (opening, closing, transactions) = ParseTable(text.Lines, warnings);

        var statement = new ExtractedStatement
        {
            InstitutionCode = InstitutionCode,
            BankName = BankDisplayName,
            Source = BankDisplayName + " parser",
            AccountTypeHint = "BankAccount",
            AccountName = FindAccountHolder(full),
            AccountNumber = FindAccountNumber(full),
            Ifsc = FindIfsc(full),
            Branch = FindBranch(text.TextLines),
            PeriodStart = FindPeriod(full).start,
            PeriodEnd = FindPeriod(full).end,
            OpeningBalance = opening,
            ClosingBalance = closing,
            Transactions = transactions,
            Warnings = warnings,
        };

        // Checked with a 0.01 tolerance. The warning is added after the statement has been built.
        if (statement.BalanceReconciles(0.01m) == false)
        {
            warnings.Add("Opening + transactions does not equal closing balance; please review the rows.");
        }

        return statement;
    }

    // --- table parsing --------------------------------------------------------------------------

    private (decimal? opening, decimal? closing, List<ExtractedTransaction> transactions) ParseTable(
        IReadOnlyList<PdfTextLine> lines, List<string> warnings)
    {
        var headerIndex = FindHeaderIndex(lines);
        // With no header no columns can be derived, so the result has null balances and an empty
        // transaction list.
        if (headerIndex < 0)
        {
            warnings.Add("Couldn't find the transaction table header.");
            return (null, null, []);
        }

        // Bands come only from this first header. Repeated headers on later pages are skipped and
        // never re-read, so every page uses the same bands.
        var columns = ReadColumns(lines[headerIndex]);
        var rows = new List<Row>();

        for (var i = headerIndex + 1; i < lines.Count; i++)
        {
            var line = lines[i];
            if (IsTableEnd(line.Text.Trim()))
            {
                break;
            }

            if (IsHeader(line))
            {
                continue; // repeated on every page
            }

            rows.Add(Columnize(line, columns));
        }

        // Wrapped description lines can sit closer to the NEXT transaction than to their own.
        // Attach each continuation to a posting on its page: one within reach that has no text
        // of its own, else the nearest one above it, else the nearest one at all.
        var postings = rows.Where(r => r.IsPosting).ToList();
        // Rows with no amount, no balance and no text are dropped here.
        foreach (var cont in rows.Where(r => !r.IsPosting && r.ParticularsText.Length > 0))
        {
            var candidates = postings.Where(p => p.Page == cont.Page).ToList();
            if (candidates.Count == 0)
            {
                // A continuation on a page with no posting is discarded.
                continue;
            }

            // Fragments are ordered by y afterwards, so only which ROW a fragment joins matters.
            var onOwnRow = candidates.Where(p => !p.HasOwnParticulars && Math.Abs(p.Y - cont.Y) <= 22)
                .OrderBy(p => Math.Abs(p.Y - cont.Y)).FirstOrDefault();
            // The reach is 22 units of Y. Example: a continuation at Y=500, posting A at 510 with
            // no text, posting B at 520 with text: A is chosen. If A had text, the nearest posting
            // with a larger Y, A again, is taken. Only when no posting has a larger Y is the
            // nearest by distance used.
            var nearestAbove = candidates.Where(p => p.Y > cont.Y).OrderBy(p => p.Y - cont.Y).FirstOrDefault();
            var nearest = candidates.OrderBy(p => Math.Abs(p.Y - cont.Y)).First();
            (onOwnRow ?? nearestAbove ?? nearest).AddFragment(cont.Y, cont.ParticularsText);
        }

        return BuildTransactions(postings, warnings);
    }

    private (decimal? opening, decimal? closing, List<ExtractedTransaction> transactions) BuildTransactions(
        List<Row> postings, List<string> warnings)
    {
        var transactions = new List<ExtractedTransaction>();
        decimal? opening = null;
        decimal? running = null;
        decimal? closing = null;

        // Higher Y comes first within a page, the same order Description uses for its fragments.
        foreach (var row in postings.OrderBy(p => p.Page).ThenByDescending(p => p.Y))
        {
            var withdrawal = row.Withdrawal;
            var deposit = row.Deposit;
            var balance = row.Balance;

            // B/F / C/F rows are markers, not transactions, but their balance anchors the chain.
            if (!row.HasMovement && (!row.HasDate || Regex.IsMatch(row.Description,
                    @"\bB/?F\b|\bC/?F\b|OPENING|CLOSING|BROUGHT\s+FORWARD|CARRIED\s+FORWARD", RegexOptions.IgnoreCase)))
            {
                if (balance is not null)
                {
                    // The first marker balance becomes the opening; later markers only move the
                    // running and closing balances.
                    opening ??= balance;
                    running = balance;
                    closing = balance;
                }
                continue;
            }

            // A row whose date text does not parse is dropped along with its balance, so the
            // running balance is not updated from it.
            if (StatementText.TryParseDate(row.DateText ?? "") is not { } date)
            {
                continue;
            }

            // No amount columns, only a balance: the movement is the difference from the previous balance.
            if (!row.HasMovement && balance is not null && running is { } before)
            {
                // Example: running 1,000.00, balance 850.00 gives a delta of -150.00, so the row
                // becomes a 150.00 withdrawal. With no earlier balance there is nothing to
                // subtract from, and the row has no movement.
                var delta = balance.Value - before;
                if (delta >= 0)
                {
                    deposit = delta;
                }
                else
                {
                    withdrawal = -delta;
                }
            }

            if (withdrawal is null && deposit is null && balance is null)
            {
                continue;
            }

            // Without a B/F row, infer the opening balance from the first row.
            if (opening is null && running is null && balance is not null)
            {
                // Example: the first row shows balance 5,000.00 after a 200.00 deposit, so the
                // opening is 4,800.00.
                opening = balance.Value - (deposit ?? 0) + (withdrawal ?? 0);
            }

            closing = balance ?? closing;
            // Without a printed balance, running moves by the amounts. If running is still null,
            // the lifted arithmetic keeps it null.
            running = balance ?? running + (deposit ?? 0) - (withdrawal ?? 0);

            transactions.Add(new ExtractedTransaction
            {
                Date = date,
                Description = Clean(row.Description),
                Debit = withdrawal,
                Credit = deposit,
                Balance = balance ?? running,
            });
        }

        if (transactions.Count == 0)
        {
            warnings.Add("No " + BankDisplayName + " transaction rows were recognized.");
        }

        return (opening, closing, transactions);
    }

    /// <summary>
    /// Each word goes to the column whose band contains its centre. A word that fails that column's
    /// shape test (a date shape, a money amount or a sign marker) is added to the narration.
    /// </summary>
    private static Row Columnize(PdfTextLine line, IReadOnlyList<(Col column, double start, double end)> columns)
    {
        var date = new List<string>();
        var narration = new List<string>();
        var deposit = new List<string>();
        var withdrawal = new List<string>();
        var balance = new List<string>();
        var balanceIsDebit = false;

        foreach (var word in line.Words)
        {
            var isMoney = MoneyToken().IsMatch(word.Text);

            switch (ColumnOf(word.CenterX, columns))
            {
                case Col.Date when DateWord().IsMatch(word.Text):
                    date.Add(word.Text);
                    break;
                case Col.Deposit when isMoney:
                    deposit.Add(word.Text);
                    break;
                case Col.Withdrawal when isMoney:
                    withdrawal.Add(word.Text);
                    break;
                case Col.Balance when isMoney:
                    balance.Add(word.Text);
                    break;
                // A "Dr" / "Cr" marker in the Balance column gives the sign of the balance.
                case Col.Balance when SignMarker().IsMatch(word.Text):
                    // SignMarker only matches a leading capital C or D, so "Dr" and "DR." make the
                    // balance negative.
                    balanceIsDebit = word.Text.StartsWith('D') || word.Text.StartsWith('d');
                    break;
                // Money words in sweep columns are dropped; other words there still go to the
                // narration.
                case Col.Ignored when isMoney: // amounts in Autosweep columns
                    break;
                default:
                    narration.Add(word.Text);
                    break;
            }
        }

        // Only the first parseable money word in the balance cell is used.
        var balanceValue = ParseMoney(balance);
        if (balanceIsDebit && balanceValue is not null)
        {
            balanceValue = -balanceValue;
        }

        // Several date-shaped words, such as a value date and a posting date, are joined with
        // spaces; DateText is null when there are none.
        return new Row(
            line.PageNumber,
            line.Y,
            date.Count > 0 ? string.Join(' ', date) : null,
            string.Join(' ', narration),
            ParseMoney(deposit),
            ParseMoney(withdrawal),
            balanceValue);
    }

    /// <summary>
    /// Bands are half-open [start, end) and together cover all x. Particulars is returned only when
    /// the header produced no columns.
    /// </summary>
    private static Col ColumnOf(double x, IReadOnlyList<(Col column, double start, double end)> columns)
    {
        foreach (var (column, start, end) in columns)
        {
            if (x >= start && x < end)
            {
                return column;
            }
        }

        return Col.Particulars;
    }

    /// <summary>
    /// DATE and TXN must match exactly; the others match by prefix, tried in order, so
    /// "TRANSACTION" counts as Particulars, "CREDIT" as Deposit and "DEBIT" as Withdrawal.
    /// </summary>
    private static IReadOnlyList<(Col column, double start, double end)> ReadColumns(PdfTextLine header)
    {
        var found = new List<(Col column, double center)>();
        foreach (var word in header.Words)
        {
            var upper = word.Text.ToUpperInvariant();
            var column = upper switch
            {
                "DATE" or "TXN" => (Col?)Col.Date,
                _ when upper.StartsWith("PARTICULARS") || upper.StartsWith("TRANSACTION") || upper.StartsWith("DESCRIPTION") || upper.StartsWith("NARRATION") => Col.Particulars,
                _ when upper.StartsWith("DEPOSIT") || upper.StartsWith("CREDIT") => Col.Deposit,
                _ when upper.StartsWith("WITHDRAW") || upper.StartsWith("DEBIT") => Col.Withdrawal,
                _ when upper.StartsWith("BALANCE") => Col.Balance,
                "MODE" => Col.Mode,
                _ when upper.StartsWith("AUTOSWEEP") || upper.StartsWith("SWEEP") || upper.StartsWith("REVERSE") => Col.Ignored,
                _ => null,
            };

            // Only the first header word for each column is kept, so "TXN DATE" yields one Date
            // column. Ignored may repeat, one entry for each sweep column.
            if (column is { } c && (c == Col.Ignored || found.All(x => x.column != c)))
            {
                found.Add((c, word.CenterX));
            }
        }

        // Words fall in a column by centre, with the boundary midway between neighbouring centres.
        found.Sort((a, b) => a.center.CompareTo(b.center));
        var columns = new List<(Col, double, double)>(found.Count);
        for (var i = 0; i < found.Count; i++)
        {
            // Example: centres Date 50, Particulars 200, Withdrawal 400, Balance 500 give the
            // bands (-inf,125), [125,300), [300,450) and [450,+inf).
            var start = i == 0 ? double.NegativeInfinity : (found[i - 1].center + found[i].center) / 2;
            var end = i == found.Count - 1 ? double.PositiveInfinity : (found[i].center + found[i + 1].center) / 2;
            columns.Add((found[i].column, start, end));
        }

        return columns;
    }

    private int FindHeaderIndex(IReadOnlyList<PdfTextLine> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (IsHeader(lines[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A header needs a word equal to DATE or TXN, a word starting with BALANCE, and a word
    /// starting with WITHDRAWAL, DEPOSIT, PARTICULARS or TRANSACTION.
    /// </summary>
    private static bool IsHeader(PdfTextLine line)
    {
        var words = line.Words.Select(x => x.Text.ToUpperInvariant()).ToList();
        var hasDate = words.Contains("DATE") || words.Contains("TXN");
        var hasAmount = Any(["WITHDRAWAL", "DEPOSIT", "PARTICULARS", "TRANSACTION"]);
        var hasBalance = Any(["BALANCE"]);
        return hasBalance && hasDate && hasAmount;

        bool Any(string[] prefixes) => words.Any(t => prefixes.Any(t.StartsWith));
    }

    // --- shared helpers -------------------------------------------------------------------------

    // Optional minus so a refund reversal ("-2,000.00") reads as the negative movement it is.
    [GeneratedRegex(@"-?[\d,]+\.\d{2}")] private static partial Regex MoneyToken();
    /// <summary>
    /// Matches a single word such as "01-Mar-2026" or "1/03/26": day, month in up to three letters
    /// or digits, and year, each separated by "-" or "/".
    /// </summary>
    [GeneratedRegex(@"^\d{1,2}[-/][A-Za-z0-9]{1,3}[-/]\d{2,4}$")] private static partial Regex DateWord();
    /// <summary>
    /// Accepts "Cr", "CR", "Dr" and "DR", each with an optional trailing dot.
    /// </summary>
    [GeneratedRegex(@"^[CD][Rr]\.?$")] private static partial Regex SignMarker();

    /// <summary>
    /// The match is not anchored, so a prefix such as "Rs." is skipped. Commas are stripped before
    /// the invariant parse, so "-2,000.00" becomes -2000.00. Returns the first word that parses, or
    /// null.
    /// </summary>
    protected static decimal? ParseMoney(IEnumerable<string> words)
    {
        foreach (var word in words)
        {
            var match = MoneyToken().Match(word);
            if (match.Success && decimal.TryParse(match.Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Collapses every whitespace run to a single space and trims the ends.
    /// </summary>
    private static string Clean(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    // "MAR 1, 2026", "MARCH 1, 2026".
    protected static DateOnly? ParseLongDate(string s)
    {
        // Commas become spaces and one pass of double-space replacement follows, so "MAR 1, 2026"
        // becomes "MAR 1 2026". Full month names are tried before abbreviations, the first format
        // that parses wins, and null means none matched.
        s = s.Replace(",", " ").Replace("  ", " ").Trim();
        foreach (var format in new[] { "MMMM d yyyy", "MMM d yyyy", "MMMM dd yyyy", "MMM dd yyyy" })
        {
            if (DateOnly.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                return d;
            }
        }

        return null;
    }

    // One line of the table; a posting also collects the wrapped description lines attached to it.
    private sealed partial class Row
    {
        /// <summary>
        /// Each fragment is a Y position and its text.
        /// </summary>
        private readonly List<(double Y, string Text)> _fragments;

        public Row(int page, double y, string? dateText, string particulars, decimal? deposit, decimal? withdrawal, decimal? balance)
        {
            // The row's own text, if any, becomes its first fragment.
            _fragments = string.IsNullOrWhiteSpace(particulars) ? [] : [(y, particulars.Trim())];
            HasOwnParticulars = _fragments.Count > 0;
            Page = page;
            Y = y;
            DateText = dateText;
            Deposit = deposit;
            Withdrawal = withdrawal;
            Balance = balance;
        }

        public int Page { get; }
        public double Y { get; }
        public string? DateText { get; }
        public decimal? Deposit { get; }
        public decimal? Withdrawal { get; }
        public decimal? Balance { get; }

        public bool HasDate => DateText is not null;
        /// <summary>A deposit or a withdrawal is printed on the row.</summary>
        public bool HasMovement => Deposit is not null || Withdrawal is not null;
        /// <summary>A row with an amount or a balance; a row with text only continues the posting above or below it.</summary>
        public bool IsPosting => HasMovement || Balance is not null;
        /// <summary>
        /// Fixed at construction, so attached fragments never change it, and several continuations
        /// can join the same textless posting.
        /// </summary>
        public bool HasOwnParticulars { get; }
        /// <summary>
        /// Read only for continuation rows, where it is the row's own trimmed text.
        /// </summary>
        public string ParticularsText => _fragments.Count > 0 ? _fragments[0].Text : "";

        public void AddFragment(double fragY, string text) => _fragments.Add((fragY, text.Trim()));

        /// <summary>
        /// Fragments are joined from higher Y to lower, whichever row they came from.
        /// </summary>
        public string Description => string.Join(' ', _fragments.OrderByDescending(f => f.Y).Select(f => f.Text));
    }
}
