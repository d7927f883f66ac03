namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>Caller overrides for the baseline — one decision for a whole batch,
/// or one per statement account when the files span several.</summary>
public sealed record BaselineOptions(
    DateOnly? GlobalCutoff,
    IReadOnlyDictionary<StatementAccountKey, DateOnly?>? CutoffOverrides = null,
    IReadOnlyDictionary<StatementAccountKey, decimal?>? OpeningOverrides = null)
{
    public static readonly BaselineOptions None = new(null);

    /// <summary>
    /// An override entry wins even when its value is null, so a null override turns trimming off
    /// for that account despite a global cutoff.
    /// </summary>
    public DateOnly? CutoffFor(StatementAccountKey account) =>
        CutoffOverrides is not null && CutoffOverrides.TryGetValue(account, out var c)
            ? c : GlobalCutoff;
}

/// <summary>What one account's ledger becomes once its history before the
/// cutoff is folded into a starting balance.</summary>
public sealed record AccountBaseline(
    StatementAccountKey Account,
    DateOnly? Cutoff,
    decimal? OpeningBalance,
    bool OpeningIsAuto,
    int KeptCount,
    int CollapsedCount,
    DateOnly? FirstKept,
    DateOnly? LastKept,
    bool IsEquity)
{
    /// <summary>True when a cutoff applies to a non-equity account.</summary>
    public bool Trims => Cutoff.HasValue && !IsEquity;
}

/// <summary>
/// Plans, per account, how the rows before a cutoff collapse into an opening
/// balance, so that the opening plus the kept rows replays the statement's
/// running balance.
/// </summary>
public static class BaselinePlanner
{
    /// <summary>The whole plan as a preview, computed from the parsed
    /// statements and nothing else.</summary>
    public static IReadOnlyList<AccountBaseline> Preview(
        IEnumerable<StatementGroup> groups, BaselineOptions options) =>
        groups.Select(g => For(g, options)).ToList();

    public static AccountBaseline For(StatementGroup group, BaselineOptions options)
    {
        // Equity accounts are never trimmed: every row counts as kept, none collapse, and no
        // opening balance is set.
        if (group.IsEquity)
            return new AccountBaseline(group.Key, null, null, false, group.RowCount, 0, null, null, IsEquity: true);

        // Rows are concatenated in statement order and not re-sorted by date, so "last" and
        // "first" below follow file order.
        var ordered = group.Statements.SelectMany(s => s.Extracted.Transactions).ToList();
        var cutoff = options.CutoffFor(group.Key);

        // With no cutoff, nothing collapses and the opening stays null; the date span covers all
        // rows, or is null when there are none.
        if (cutoff is not { } c)
            return new AccountBaseline(group.Key, null, null, false,
                ordered.Count, 0,
                ordered.Count == 0 ? null : ordered.Min(r => r.Date),
                ordered.Count == 0 ? null : ordered.Max(r => r.Date),
                IsEquity: false);

        // A row dated on the cutoff itself is kept, not collapsed.
        var kept = ordered.Where(r => r.Date >= c).ToList();
        var before = ordered.Where(r => r.Date < c).ToList();

        // A non-null override replaces the computed opening and clears the auto flag; a null or
        // missing override keeps the computed value.
        var (opening, auto) = OpeningAt(group, before, kept) switch
        {
            _ when options.OpeningOverrides is { } o && o.TryGetValue(group.Key, out var v) && v is not null
                => (v, false),
            var bal => (bal, true)
        };

        return new AccountBaseline(group.Key, cutoff, opening, auto,
            kept.Count, before.Count,
            kept.Count == 0 ? null : kept.Min(r => r.Date),
            kept.Count == 0 ? null : kept.Max(r => r.Date),
            IsEquity: false);
    }

    /// <summary>The balance just before the first kept row: the last collapsed
    /// row's balance, else the declared opening plus the collapsed amounts, else
    /// the first kept row's balance less its own amount.</summary>
    private static decimal? OpeningAt(
        StatementGroup group,
        IReadOnlyList<ExtractedTransaction> before,
        IReadOnlyList<ExtractedTransaction> kept)
    {
        // Once any row collapses, the last collapsed row's running balance is returned when it
        // has one.
        if (before.LastOrDefault() is { Balance: { } priorBalance }) return priorBalance;

        // Takes the first statement in the group that declares an opening balance.
        var declared = group.Statements.Select(s => s.Extracted.OpeningBalance).FirstOrDefault(o => o.HasValue);
        if (before.Count > 0 && declared is not null)
            return declared + before.Sum(r => r.SignedAmount);

        // Backs out the first kept row, e.g. balance 1,000 after +200 gives an opening of 800;
        // without a kept balance the declared opening, possibly null, is returned.
        return kept.FirstOrDefault() is { } first && first.Balance is { } b
            ? b - first.SignedAmount
            : declared;
    }
}
