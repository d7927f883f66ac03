using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.StockPlans;

/// <summary>One vest tranche, for the view. A projection — never persisted on its own.</summary>
public sealed record VestView(
    Guid Id,
    DateOnly Date,
    decimal Units,
    VestStatus Status,
    decimal? FmvPerShare,
    decimal? SharesWithheld,
    Guid? LotTransactionId,
    string? LotId,
    bool IsDue,
    bool SoldToCover = false)
{
    /// <summary>Shares actually received once shares covered the taxes.</summary>
    public decimal NetShares => Units - (SharesWithheld ?? 0m);
}
