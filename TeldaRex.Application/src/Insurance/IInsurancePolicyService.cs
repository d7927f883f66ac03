namespace TeldaRex.Application.Insurance;

/// <summary>
/// <see cref="AddAsync"/> is also the logging path
/// the action sheet's "Log a premium payment"/"Record a claim" items
/// delegate to (binding) — the transaction composer itself, no parallel
/// write route. <see cref="IPremiumScheduleSync"/> resolves from DI when
/// registered (null no-op otherwise) — nothing here writes
/// <c>ScheduledTransaction</c> rows directly.
/// </summary>
public interface IInsurancePolicyService
{
    /// <summary>
    /// Every call takes the household explicitly. Get, update, delete, status and link calls act
    /// only within that household.
    /// </summary>
    Task<IReadOnlyList<PolicySummary>> ListAsync(Guid householdId, CancellationToken ct = default);
    Task<PolicyDetail> GetAsync(Guid householdId, Guid id, CancellationToken ct = default);
    Task<CoverTotals> CoverTotalsAsync(Guid householdId, CancellationToken ct = default);
    Task<Guid> AddAsync(Guid householdId, PolicyInput input, CancellationToken ct = default);
    Task UpdateAsync(Guid householdId, Guid id, PolicyInput input, CancellationToken ct = default);
    /// <summary>
    /// Returns false instead of throwing when there is nothing to delete.
    /// </summary>
    Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);
    Task SetStatusAsync(Guid householdId, Guid id, Domain.Enums.PolicyStatus status, CancellationToken ct = default);
    /// <summary>
    /// Links the policy's cash value to an account or a manual asset. Passing nulls clears the
    /// link.
    /// </summary>
    Task LinkCashValueAsync(Guid householdId, Guid id, Guid? accountId, Guid? manualAssetId, CancellationToken ct = default);

    /// <summary>Distinct insurer names already used (<c>Institution</c> rows of the insurer kind — "pick or add new"). No system seed.</summary>
    Task<IReadOnlyList<(Guid Id, string Name)>> ListInsurersAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads the household's own accounts, keyword-matches the insurer name against the
    /// account's institution name, and returns the match only when it is
    /// UNIQUE — null on zero OR ambiguous matches, never a guess (the
    /// review screen shows a hint, never a value).
    /// </summary>
    Task<Guid?> SuggestPayingAccountAsync(Guid householdId, CancellationToken ct = default);
}
