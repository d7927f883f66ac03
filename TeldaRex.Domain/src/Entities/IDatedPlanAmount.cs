/*
 * The shape shared by dated budget amounts per category and month, where Kind tells a standing
 * amount from one month's exception.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public interface IDatedPlanAmount
{
    public Guid HouseholdId { get; set; }
    public Guid CategoryId { get; set; }
    public DateOnly Month { get; set; }
    public BudgetAmountKind Kind { get; set; }
    public decimal Amount { get; set; }
}
