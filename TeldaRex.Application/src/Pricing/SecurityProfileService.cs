using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Contracts;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Pricing;

/// <summary>
/// Fills the sector and industry of a household's unclassified securities from the profile
/// feed (<see cref="IPriceClient"/>), stamping <c>ProfileAsOf</c> with the profile's date.
/// Securities without a usable profile stay unclassified until the next refresh.
/// </summary>
public sealed class SecurityProfileService(ITeldaRexDbContext db, IPriceClient prices) : ISecurityProfileService
{
    /// <summary>All unclassified securities in the household, looked up in one call.</summary>
    public async Task<int> RefreshAsync(Guid householdId, CancellationToken ct = default)
    {
        // The join keeps only securities this household has transacted in. Distinct collapses a
        // security with many transactions to one row, so it is updated once.
        var pending = await db.SecurityTransactions.Where(t => t.HouseholdId == householdId)
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (_, s) => s)
            .Distinct()
            .Where(s => s.Sector == null && s.Kind != SecurityKind.MutualFund && s.Kind != SecurityKind.Gold)
            .ToListAsync(ct);
        // Return early so the profile feed is not called with an empty symbol list.
        if (pending.Count == 0) return 0;

        // Profiles are keyed case-insensitively, so a symbol still matches if the feed returns it
        // in a different case.
        var profiles = (await prices.GetProfilesAsync(pending.Select(s => s.Symbol).Distinct().ToArray(), ct))
            .ToDictionary(p => p.Symbol, p => p, StringComparer.OrdinalIgnoreCase);
        var updated = 0;
        foreach (var security in pending)
        {
            // A blank sector leaves the security unclassified, so it is picked up again on the
            // next refresh.
            if (profiles.TryGetValue(security.Symbol, out var profile) && !string.IsNullOrWhiteSpace(profile.Sector))
            {
                security.Sector = profile.Sector;
                security.Industry = profile.Industry;
                security.ProfileAsOf = profile.AsOf;
                updated++;
            }
        }
        // Saving only when something changed avoids an empty round trip to the database.
        if (updated > 0) await db.SaveChangesAsync(ct);
        return updated;
    }
}
