using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Savings;

/// <summary>
/// Savings goals, named and kind-tagged.
/// <see cref="Domain.Entities.Transaction"/> itself carries no goal link, so tagging/untagging is a
/// service-level write the editor's optional Goal field routes through
/// (<see cref="TagTransactionAsync"/>) — not a <c>NewTransaction</c> column.
/// </summary>
public interface ISavingsGoalService
{
    /// <summary>All goals grouped by kind → running vs reached (user closure), plus the untagged bucket.</summary>
    Task<SavingsSummary> GetSummaryAsync(Guid householdId, CancellationToken ct = default);

    /// <summary>Sets, changes, or (<paramref name="goalId"/> = null) clears a transaction's goal tag. <paramref name="goalId"/> is validated against the same household before writing.</summary>
    Task TagTransactionAsync(Guid householdId, Guid transactionId, Guid? goalId, CancellationToken ct = default);

    /// <summary>Creates a goal, validating its (optional) linked account against the same household.</summary>
    Task<Guid> AddAsync(Guid householdId, NewSavingsGoal input, CancellationToken ct = default);

    /// <summary>Replaces a goal's mutable fields wholesale (same validation as <see cref="AddAsync"/>).</summary>
    Task UpdateAsync(Guid householdId, Guid goalId, NewSavingsGoal input, CancellationToken ct = default);

    /// <summary>Deletes a goal, clearing any transaction tagged with it first (no orphan <c>GoalId</c>). Returns false if the goal isn't this household's.</summary>
    Task<bool> DeleteAsync(Guid householdId, Guid goalId, CancellationToken ct = default);

    /// <summary>Sets or clears <see cref="Domain.Entities.SavingsGoal.PlannedMonthly"/> only — leaves name/target/link/settlement untouched.</summary>
    Task SetPlannedMonthlyAsync(Guid householdId, Guid goalId, decimal? plannedMonthly, CancellationToken ct = default);
}
