namespace TeldaRex.Application.Savings;

/// <summary>
/// Saved, Target and the monetary fields share one currency; Progress is carried as given and not
/// derived here.
/// </summary>
public sealed record SavingsGoalDto(
    Guid Id,
    string Name,
    decimal Saved,
    decimal Target,
    double Progress,
    DateOnly? TargetDate,
    bool IsComplete,
    string IconKey,
    decimal Contributed = 0m,
    int ContributionCount = 0,
    decimal? PlannedMonthly = null)
{
    /// Value already in the pot the day tracking began — imported, not contributed.
    public decimal Opening => Saved - Contributed;

    /// <summary>
    /// Opening can still be non-zero with no contributions, so count is checked rather than
    /// Contributed.
    /// </summary>
    public bool HasContributions => ContributionCount > 0;
    /// <summary>
    /// Clamped at zero so an overshot goal shows nothing left instead of a negative amount.
    /// </summary>
    public decimal Remaining => Math.Max(0, Target - Saved);

    /// Months left at the planned monthly contribution, rounded up.
    public int? MonthsToFinish =>
        PlannedMonthly is > 0
            ? (int)Math.Ceiling(Remaining / PlannedMonthly.Value)
            : null;

    /// The planned date it finishes — built on the planned contribution, falling
    /// back to its own target date.
    public DateOnly? Eta(DateOnly today) =>
        MonthsToFinish is { } months ? today.AddMonths(months) : TargetDate;
}

/// <summary>
/// GoalCount counts goals from the caller; nothing here ties it to Goals.Count.
/// </summary>
public sealed record SavingsSummary(
    decimal TotalSaved,
    decimal TotalTarget,
    int GoalCount,
    double Progress,
    IReadOnlyList<SavingsGoalDto> Goals);

/// Coach nudge: which goal and how much to set its monthly to.
public sealed record CoachSuggestion(
    Guid GoalId,
    string GoalName,
    decimal CurrentMonthly,
    decimal SuggestedMonthly,
    int MonthsSooner,
    DateOnly NewEta)
{
    /// <summary>
    /// Always at least 1000 for a coach result, since the step never falls below that.
    /// </summary>
    public decimal Raise => SuggestedMonthly - CurrentMonthly;
}

/// Opening is the money already saved towards the goal when tracking starts.
public sealed record NewSavingsGoal(
    string Name,
    decimal Target,
    DateOnly? TargetDate,
    string IconKey,
    decimal Opening = 0m,
    decimal? PlannedMonthly = null);
