using TeldaRex.Domain.Common;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Domain.Entities;

// One tax year's plan for one member.
public class TaxYearPlan : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid? MemberId { get; set; } // null = the household filer

    // Tax year — the April year (FY 2026-27 → 2026).
    public int TaxYearStart { get; set; }

    /// <summary>
    /// Null until a regime is chosen.
    /// </summary>
    public TaxRegimeChoice? Regime { get; set; }
}
