namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// A group is one account's consecutive statements — the unit that becomes
/// one snapshot (or one set of investment transactions) once confirmed.
/// </summary>
public sealed class StatementGroup
{
    public required StatementAccountKey Key { get; init; }
    public required IReadOnlyList<BatchStatement> Statements { get; init; }

    public bool IsEquity => Statements[0].IsEquity;
    public string InstitutionName => Statements[0].InstitutionName;
    public string? InstitutionCode => Statements[0].InstitutionCode;
    /// <summary>
    /// Picks the longest non-blank number across the group, since one statement may print more
    /// digits than another; null when none has one.
    /// </summary>
    public string? AccountNumber => Statements
        .Select(s => s.AccountNumber).Where(n => !string.IsNullOrWhiteSpace(n))
        .OrderByDescending(n => n!.Length).FirstOrDefault();

    public int RowCount => Statements.Sum(s => s.RowCount);
    /// <summary>
    /// Min and Max skip null dates, so a statement with no period does not blank the group's range.
    /// </summary>
    public DateOnly? PeriodStart => Statements.Min(s => s.PeriodStart);
    public DateOnly? PeriodEnd => Statements.Max(s => s.PeriodEnd);

    /// <summary>
    /// Default label for the account when this group creates it — the
    /// institution plus the last four digits of its number, which is how
    /// people refer to their own accounts.
    /// </summary>
    public string SuggestedName
    {
        get
        {
            if (IsEquity) return Statements[0].Portfolio!.BrokerName;
            // Same last-four rule as the key, so the name and the grouping agree on which digits
            // identify the account.
            var digits = new string((AccountNumber ?? "").Where(char.IsDigit).ToArray());
            return digits.Length >= 4 ? $"{InstitutionName} {digits[^4..]}" : InstitutionName;
        }
    }

    /// <summary>
    /// The account kind the import believes this group is. Reference data —
    /// the confirmation modal lets the user override it — not an input to
    /// any downstream logic, so a wrong guess costs one dropdown change.
    /// </summary>
    public (Domain.Enums.AccountType Type, Domain.Enums.AssetClass Asset) SuggestedKind => IsEquity
        ? (Statements[0].Portfolio!.SuggestedAccountType,
           Analytics.EquityClassifier.ForCurrency(Statements[0].Portfolio!.StatementCurrency))
        : (Statements[0].Extracted!.AccountTypeHint == "CreditCard"
            ? Domain.Enums.AccountType.CreditCard : Domain.Enums.AccountType.Savings,
           Domain.Enums.AssetClass.Cash);

    /// <summary>
    /// Coverage problems between consecutive statements of the same account
    /// — gaps and overlaps, as display strings already phrased for the user.
    /// Overlap is normal (statements repeat a transaction near the cutoff) so
    /// it is informational, not an error. Card cycles drift by a day or
    /// two even when nothing is missing, so gaps inside rows-derived card
    /// periods get a 7-day grace — a genuinely missing month stays loud.
    /// </summary>
    public IReadOnlyList<string> ContinuityNotes
    {
        get
        {
            // Statements without both dates are left out, so they can never produce a gap or
            // overlap note.
            var ordered = Statements
                .Where(s => s.PeriodStart is not null && s.PeriodEnd is not null)
                .OrderBy(s => s.PeriodStart).ThenBy(s => s.PeriodEnd).ToList();
            var notes = new List<string>();
            for (var i = 1; i < ordered.Count; i++)
            {
                var prevEnd = ordered[i - 1].PeriodEnd!.Value;
                var start = ordered[i].PeriodStart!.Value;
                var end = ordered[i].PeriodEnd!.Value;
                // The grace applies if either neighbour's period came from its rows; two printed
                // periods get no slack.
                var grace = ordered[i].PeriodFromRows || ordered[i - 1].PeriodFromRows ? 7 : 0;
                // Adjacent periods (previous ends on the 31st, next starts on the 1st) give no
                // note; with grace, a start up to the 8th still passes.
                if (start > prevEnd.AddDays(1 + grace))
                    notes.Add($"Gap: nothing covers {prevEnd.AddDays(1):d MMM yyyy} – {start.AddDays(-1):d MMM yyyy}.");
                else if (start <= prevEnd)
                {
                    // Count the actual shared days of the two date ranges — a
                    // fixed "ends X" would understate overlap when the
                    // overlapping statement is itself fully inside the other.
                    var overlap = Math.Min(end.DayNumber, prevEnd.DayNumber) - start.DayNumber + 1;
                    notes.Add($"{Label(ordered[i])} overlaps {Label(ordered[i - 1])} by {overlap} day{(overlap == 1 ? "" : "s")} — repeated rows are skipped.");
                }
            }
            return notes;
        }
    }

    private static string Label(BatchStatement s) => s.PeriodEnd?.ToString("MMM yyyy") ?? s.FileName;
}

/// <summary>
/// Buckets a batch's statements by account so each account's consecutive
/// periods (e.g. June and July for the same card) are committed as one
/// import later, rather than two overlapping ones — overlapping periods
/// would merge into a single unreadable span (earliest start to latest end)
/// and double-count any month covered by both statements.
/// </summary>
public static class StatementBatchGrouper
{
    public static IReadOnlyList<StatementGroup> Group(IEnumerable<BatchStatement> statements)
    {
        var order = new List<StatementAccountKey>();
        var buckets = new Dictionary<StatementAccountKey, List<BatchStatement>>();
        foreach (var s in statements)
        {
            // The first sighting of a key fixes that group's position, so groups come out in input
            // order.
            if (!buckets.TryGetValue(s.Key, out var bucket))
            {
                bucket = [];
                buckets[s.Key] = bucket;
                order.Add(s.Key);
            }
            bucket.Add(s);
        }

        return order.Select(k => new StatementGroup
        {
            Key = k,
            Statements = [.. buckets[k].OrderBy(s => s.PeriodStart ?? DateOnly.MaxValue)
                .ThenBy(s => s.PeriodEnd ?? DateOnly.MaxValue).ThenBy(s => s.FileName, StringComparer.OrdinalIgnoreCase)],
        }).ToList();
    }
}
