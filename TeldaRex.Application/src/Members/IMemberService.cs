using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Members;

/// <summary>
/// Household member management. Unlike the other services, this one doesn't resolve the current household itself: the caller passes <c>householdId</c> explicitly (an entity-root predicate can't be written against the shared DI context, which has no set-current method).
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

    /// <summary>Deletes the member, but only if nothing references it. Returns false when blocked. ≠ a feature's built-in null handling: a referenced member is a guard's job, not the FK's. <b>Caller contract:</b> <c>IMemberService</c> doesn't enforce member→household targeting — only call this with a <c>householdId</c> you just confirmed owns <c>memberId</c> yourself.</summary>
    Task<bool> DeleteAsync(Guid householdId, Guid memberId, CancellationToken ct = default);
}
