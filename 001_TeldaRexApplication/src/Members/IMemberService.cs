using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Members;

/// <summary>
/// Household member management (phase 8A — FEATURE-INVENTORY row 4, FR-MEM-1..5). Unlike the other services, this one doesn't resolve the current household itself: the caller passes <c>householdId</c> explicitly (<c>docs/features/impact-analysis-phase-8a.md</c> §2.2 — the spec's entity-root predicate can't be written against the shared DI context, which has no set-current method).
/// </summary>
public interface IMemberService
{
    /// <summary>
    /// The caller passes the household because this service does not resolve it from context.
    /// </summary>
    Task<IReadOnlyList<MemberView>> ListAsync(Guid householdId, CancellationToken ct = default);
    Task<Guid> CreateAsync(Guid householdId, string displayName, RelationshipType relationship, CancellationToken ct = default);
    /// <summary>
    /// Update does not check that the member belongs to the household, so callers must confirm
    /// ownership first.
    /// </summary>
    Task UpdateAsync(Guid householdId, Guid memberId, string displayName, RelationshipType relationship, CancellationToken ct = default);

    /// <summary>Deletes the member, but only if nothing references it (<c>FinancialGoal.OwnerMemberId</c> with a closure action, every <c>MemberLinkedEntity</c>, or <c>Loan.MemberId</c> — only <c>Account.MemberId</c>'s <c>DeleteBehavior.ClientSetNull</c> tolerates a delete outright). Returns false when blocked. ≠ a feature's built-in null handling: a referenced member is a guard's job, not the FK's. <b>Caller contract:</b> <c>IMemberService</c> doesn't enforce member→household targeting (impact-analysis-phase-8a.md §2.2) — only call this with a <c>householdId</c> you just confirmed owns <c>memberId</c> yourself (<c>IMemberReferenceScanner.ScanAsync</c> additionally filters referencing rows to <c>householdId</c>).</summary>
    Task<bool> DeleteAsync(Guid householdId, Guid memberId, CancellationToken ct = default);
}
