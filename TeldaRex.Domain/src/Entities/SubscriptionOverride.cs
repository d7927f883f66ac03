using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

// Per-household edits to an auto-detected subscription: the user can hide a
// false positive or rename one. MerchantKey identifies the merchant.
public class SubscriptionOverride : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// One override per merchant per household.
    /// </summary>
    public required string MerchantKey { get; set; }
    public string? Name { get; set; } // display-name override; null keeps the detected name
    /// <summary>
    /// Hiding keeps the row, so a later detection of the same merchant stays hidden.
    /// </summary>
    public bool IsHidden { get; set; }
}
