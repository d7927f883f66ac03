namespace TeldaRex.Application.Pricing;

/// <summary>
/// The one internal write seam: re-validates every
/// resolved holding's known scheme against the
/// listings that are current right now, demoting any whose identifier has been delisted to
/// needing resolution again — the profile's one
/// user-visible acknowledgement that identity broke.
/// </summary>
public interface ISecurityProfileService
{
    /// <summary>Demotes any Resolved holding whose known scheme no longer matches a current catalog row; returns how many were demoted. Never touches Manual holdings.</summary>
    Task<int> RefreshAsync(Guid householdId, CancellationToken ct = default);
}
