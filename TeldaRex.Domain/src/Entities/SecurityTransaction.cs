using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class SecurityTransaction : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid AccountId { get; set; }
    public Guid SecurityId { get; set; }
    public DateOnly TradeDate { get; set; }
    public TradeType Type { get; set; }
    /// <summary>
    /// Quantity and Price are in Currency; FxRateToInr converts to rupees when they are not INR.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Fees { get; set; }
    public decimal Taxes { get; set; }
    public string Currency { get; set; } = "INR";
    /// <summary>
    /// Null where no conversion applies, such as an INR trade.
    /// </summary>
    public decimal? FxRateToInr { get; set; }
    public string? Notes { get; set; }

    // The funding line this buy pulled from, if any.
    public Guid? FundingLineId { get; set; }

    // Capital-gains lot data (RSU/ESPP). LotId identifies the vest tranche or
    // purchase the trade sits on; a sale references the lot it closes through
    // ClosesLotId. Null for other kinds of trade.
    public string? LotId { get; set; }
    public DateOnly? AcquiredDate { get; set; }
    /// <summary>
    /// Per share in the trade currency; with AcquiredDate it feeds the gain and its Term.
    /// </summary>
    public decimal? CostBasisPerShare { get; set; }
    public LotTerm Term { get; set; } = LotTerm.Unknown;
    public string? ClosesLotId { get; set; } // the lot a sale draws from
    /// <summary>
    /// Only meaningful on a sale; SpecificId pairs with ClosesLotId.
    /// </summary>
    public LotRelief Relief { get; set; } = LotRelief.Fifo;

    public Account? Account { get; set; }
    public Security? Security { get; set; }
}
