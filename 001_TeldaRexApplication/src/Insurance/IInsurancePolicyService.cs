namespace TeldaRex.Application.Insurance;

/// <summary>
/// Phase 14 (ADR-039 §9). <see cref="AddAsync"/> is also the logging path
/// the action sheet's "Log a premium payment"/"Record a claim" items
/// delegate to (binding) — P-1's own transaction composer, no parallel
/// write route. <see cref="IPremiumScheduleSync"/> resolves from DI when
/// registered (null no-op otherwise), same optional-seam shape as phase
/// 13.2's <c>ISchedulesStore</c> — nothing in this phase writes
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

    /// <summary>Distinct insurer names already used (InsuranceProvider root, phase-11 precedent — "pick or add new"). No system seed.</summary>
    Task<IReadOnlyList<(Guid Id, string Name)>> ListInsurersAsync(CancellationToken ct = default);

    /// <summary>
    /// Phase 14.3 (ADR-040 §2.2), the phase's own hook DEPARTURE RETRACTED —
    /// ADR-039's "one overridable virtual, no dedicated cashflow-accounts
    /// method" IS the final surface here, the same virtual-member shape as
    /// <c>Goals.GoalService.SuggestDestinationAccountAsync</c>. Mirrors that
    /// hook's one documented departure only (cross-domain resolution —
    /// phase 18's IStatementCatalog route — stays deferred): reads the
    /// household's own accounts (<c>FeatureFlag.Bankaccounts</c> → the real
    /// <c>BankAccount</c> set; off → <c>INVESTMENT</c>+<c>WALLET</c>
    /// <c>ManualAsset</c> rows), keyword-matches the insurer name against the
    /// account's institution name, and returns the match only when it is
    /// UNIQUE — null on zero OR ambiguous matches, never a guess (ADR-039
    /// §2.2: the review screen shows a hint, never a value).
    /// </summary>
    Task<Guid?> SuggestPayingAccountAsync(Guid householdId, CancellationToken ct = default);
}
