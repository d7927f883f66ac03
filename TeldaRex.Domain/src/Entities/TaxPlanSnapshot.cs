using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

// A month's snapshot of the tax figures, for the plan-versus-actual trail.
public class TaxPlanSnapshot : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// Null means the household filer.
    /// </summary>
    public Guid? MemberId { get; set; } // null = the household filer

    // The April year the snapshot belongs to.
    public int TaxYearStart { get; set; }

    // First of the month — one snapshot per month per tax year.
    public DateOnly Month { get; set; }

    // The figures, serialized.
    public required string FiguresJson { get; set; }
}
