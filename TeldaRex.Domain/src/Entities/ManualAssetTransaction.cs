using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A flow in/out of a manual asset (sale proceeds, fees...), applied over its own ledger.</summary>
public class ManualAssetTransaction : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Flows stay separate from valuations so sale proceeds and fees are not mistaken for changes
    /// in value.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid ManualAssetId { get; set; }
    public DateOnly Date { get; set; }
    public AssetFlow Flow { get; set; }
    /// <summary>
    /// Direction comes from Flow, so the amount is expected to be positive.
    /// </summary>
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Set when the flow came from a property funding line, which points back through
    /// ManualAssetTransactionId.
    /// </summary>
    public Guid? FundingLineId { get; set; }
    public ManualAsset? ManualAsset { get; set; }
}
