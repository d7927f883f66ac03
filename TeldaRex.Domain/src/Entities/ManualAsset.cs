using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>An asset you track by hand (FD, gold, flat...) whose value you record over time.</summary>
public class ManualAsset : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Its value history is kept elsewhere; this row holds the identity and the purchase basis.
    /// </summary>
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// Null when the asset is held jointly or by no one member.
    /// </summary>
    public Guid? MemberId { get; set; }
    public required string Name { get; set; }
    public AssetClass AssetClass { get; set; }
    public DateOnly? AcquisitionDate { get; set; }
    /// <summary>What was paid to acquire it — the figure that gives capital-gains tax an honest base.</summary>
    public decimal? AcquisitionCost { get; set; }
    /// <summary>
    /// Defaults to rupees; an asset in another currency needs converting for net worth.
    /// </summary>
    public string Currency { get; set; } = "INR";
    public string? IconKey { get; set; }
    public string? Notes { get; set; }
    public Member? Member { get; set; }
}
