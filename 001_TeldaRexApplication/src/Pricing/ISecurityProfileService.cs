namespace TeldaRex.Application.Pricing;

/// <summary>
/// Phase 9's one internal write seam (security-profile.md §3.5.2, FR-INV-15): re-validates every
/// <see cref="Domain.Enums.SymbolResolutionState.Resolved"/> holding's known scheme against the
/// listings that are current right now, demoting any whose identifier has been delisted to
/// <see cref="Domain.Enums.SymbolResolutionState.NeedsResolution"/> — the profile's one
/// user-visible acknowledgement that identity broke.
/// </summary>
public interface ISecurityProfileService
{
    /// <summary>Demotes any Resolved holding whose known scheme no longer matches a current catalog row; returns how many were demoted. Never touches Manual holdings (security-profile.md §3.5.3).</summary>
    Task<int> RefreshAsync(Guid householdId, CancellationToken ct = default);
}
