using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>A reserved amount with its own balance, a progress ring, and a monthly top-up plan.</summary>
public class SavingsGoal : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Each goal keeps its own balance, apart from any account.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Zero or less makes Progress read as 0 and IsComplete false.
    /// </summary>
    public decimal TargetAmount { get; set; }
    /// <summary>Current balance.</summary>
    public decimal SavedAmount { get; set; }
    /// <summary>
    /// Optional; with no target date, only PlannedMonthly gives the pace.
    /// </summary>
    public DateOnly? TargetDate { get; set; }
    public string? IconKey { get; set; }

    /// <summary>What to put aside each month to reach the target; drives the suggested contribution.</summary>
    public decimal? PlannedMonthly { get; set; }

    /// <summary>Fraction of target reached, clamped to 0..1.</summary>
    public double Progress => TargetAmount <= 0 ? 0 : Math.Clamp((double)(SavedAmount / TargetAmount), 0, 1);

    /// <summary>
    /// A target of zero never counts as complete, matching the zero case in Progress.
    /// </summary>
    public bool IsComplete => SavedAmount >= TargetAmount && TargetAmount > 0;
}
