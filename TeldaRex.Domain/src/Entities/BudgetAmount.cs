using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// A per-month plan figure for one category, unlike Budget's standing limit.
/// </summary>
public class BudgetAmount : BaseEntity, IHouseholdOwned, IDatedPlanAmount
{
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// Not nullable, so a monthly amount always belongs to a category; the overall plan lives only
    /// on Budget.
    /// </summary>
    public Guid CategoryId { get; set; }
    /// <summary>First day of the month this row applies to.</summary>
    public DateOnly Month { get; set; }
    public BudgetAmountKind Kind { get; set; }
    public decimal Amount { get; set; }
    public Category? Category { get; set; }
}
