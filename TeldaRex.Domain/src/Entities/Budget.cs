/*
 * Stores a household budget figure for one period, either for one category or, when CategoryId is
 * null, the overall plan.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class Budget : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    /// <summary>Null means the overall plan.</summary>
    public Guid? CategoryId { get; set; }
    public BudgetPeriod Period { get; set; }
    public decimal Amount { get; set; }
    public Category? Category { get; set; }
}
