using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

// One RSU grant or ESPP plan, with its vest schedule. Values are kept in the
// source currency.
public class StockGrant : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid AccountId { get; set; }
    public Account? Account { get; set; }

    /// <summary>
    /// The plan's ticker, matched against Security.Symbol.
    /// </summary>
    public required string Symbol { get; set; }
    public string? CompanyName { get; set; }
    public string? GrantNumber { get; set; }
    public DateOnly GrantDate { get; set; }
    public DateOnly? AcceptedDate { get; set; }
    /// <summary>
    /// Sum of the vest tranches' Units when the schedule is complete.
    /// </summary>
    public decimal TotalUnits { get; set; }
    /// <summary>
    /// Grant figures stay in this currency and are not converted.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public GrantStatus Status { get; set; } = GrantStatus.Active;
    public string? Notes { get; set; }

    public List<GrantVest> Vests { get; set; } = [];
}
