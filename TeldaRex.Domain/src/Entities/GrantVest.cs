using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

// One vest tranche of a grant/plan, linked to the SecurityTransaction written
// when it vests.
public class GrantVest : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid GrantId { get; set; }
    public StockGrant? Grant { get; set; }

    public DateOnly VestDate { get; set; }
    /// <summary>
    /// Gross units vesting; SharesWithheld, when set, is the part sold or held back for tax.
    /// </summary>
    public decimal Units { get; set; }
    public VestStatus Status { get; set; } = VestStatus.Scheduled;
    public decimal? FmvPerShare { get; set; } // FMV at vest, source currency
    public decimal? SharesWithheld { get; set; } // RSU only

    /// <summary>
    /// Both ids stay null until the vest happens; Forfeited vests never get them.
    /// </summary>
    public Guid? SecurityTransactionId { get; set; } // the detail Buy, once vested
    public Guid? TaxSaleTransactionId { get; set; } // the payment-of-tax Sell, once vested
}
