/*
 * A dated value, in its own currency, of either a manual asset or an account. Source records
 * whether the value was entered by hand, priced, read from a statement, or is the opening balance.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class ValuationSnapshot : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid? ManualAssetId { get; set; }
    public Guid? AccountId { get; set; } // statement-driven values for bank / card / NPS accounts
    public DateOnly AsOfDate { get; set; }
    public decimal Value { get; set; }
    public string Currency { get; set; } = "INR";
    public ValuationSource Source { get; set; } = ValuationSource.Manual;

    public ManualAsset? ManualAsset { get; set; }
    public Account? Account { get; set; }
}
