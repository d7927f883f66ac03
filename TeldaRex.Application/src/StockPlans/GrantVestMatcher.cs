using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.StockPlans;

/// <summary>
/// Ties open vests to the lots they vested as: a Buy (<see cref="TradeType.VestRsu"/>) trade whose
/// date is within a few days of the vest date, the same symbol, and no more shares than the vest
/// units. A matched vest becomes <see cref="VestStatus.Vested"/> and links the lot. Idempotent — it
/// only ever fills links, so it never fabricates history.
/// </summary>
public static class GrantVestMatcher
{
    /// <summary>How many days either side of the grant vest date a lot's trade date may fall.</summary>
    public const int Window = 10;

    public static async Task<int> MatchAsync(ITeldaRexDbContext db, Guid accountId, CancellationToken ct = default)
    {
        var grants = await db.StockGrants
            .Include(g => g.Vests)
            .Where(g => g.AccountId == accountId)
            .ToListAsync(ct);
        if (grants.Count == 0) return 0;

        var buys = await db.SecurityTransactions
            .Include(t => t.Security)
            .Where(t => t.AccountId == accountId && t.Type == TradeType.VestRsu)
            .ToListAsync(ct);

        // Exclude any lot already linked to a vest so we never move an allocation.
        var used = grants.SelectMany(g => g.Vests).Where(v => v.SecurityTransactionId is not null)
            .Select(v => v.SecurityTransactionId!.Value).ToHashSet();
        var linked = 0;
        foreach (var grant in grants)
        {
            // Earliest vests pick first, so two close vests never both claim one lot.
            foreach (var vest in grant.Vests.Where(v => v.Status == VestStatus.Scheduled).OrderBy(v => v.VestDate))
            {
                // Picks the nearest unused lot with the same symbol (case-insensitive), traded
                // within Window days of the vest, holding no more shares than vested. With a vest
                // dated the 15th, trades on the 8th and the 20th both qualify and the 20th wins, 5
                // days off against 7.
                var lot = buys
                    .Where(t => !used.Contains(t.Id))
                    .Where(t => string.Equals(t.Security?.Symbol, grant.Symbol, StringComparison.OrdinalIgnoreCase))
                    .Where(t => Math.Abs((t.TradeDate.ToDateTime(TimeOnly.MinValue) - vest.VestDate.ToDateTime(TimeOnly.MinValue)).TotalDays) <= Window)
                    .Where(t => t.Quantity <= vest.Units)
                    .OrderBy(t => Math.Abs(t.TradeDate.DayNumber - vest.VestDate.DayNumber))
                    .FirstOrDefault();
                if (lot is null) continue;

                // Marking the lot used here keeps later vests, of this grant or others, from
                // taking it in the same run.
                used.Add(lot.Id);
                Link(vest, lot);
                linked++;
            }
        }

        // Runs over every grant, so a grant with no vests, or one still upcoming, is set back to
        // Active unless it is cancelled.
        foreach (var grant in grants) Settle(grant);
        await db.SaveChangesAsync(ct);
        return linked;
    }

    internal static void Link(GrantVest vest, SecurityTransaction lot)
    {
        vest.Status = VestStatus.Vested;
        vest.SecurityTransactionId = lot.Id;
        // Existing values are kept; cost basis is preferred over trade price.
        vest.FmvPerShare ??= lot.CostBasisPerShare ?? lot.Price;
        // Withholding is inferred as the shortfall: 100 units vested with a 62-share lot gives 38
        // withheld. An equal lot leaves it null.
        vest.SharesWithheld ??= vest.Units > lot.Quantity ? vest.Units - lot.Quantity : null;
    }

    /// <summary>
    /// Closes out a grant whose every vest is accounted for (no vest still upcoming).
    /// </summary>
    internal static void Settle(StockGrant grant)
    {
        if (grant.Status == GrantStatus.Cancelled) return;
        grant.Status = grant.Vests.Count > 0 && grant.Vests.All(v => v.Status != VestStatus.Scheduled)
            ? GrantStatus.Completed
            : GrantStatus.Active;
    }
}
