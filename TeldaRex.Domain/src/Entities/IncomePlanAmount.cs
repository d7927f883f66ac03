/*
 * Holds one planned income amount for a category in a given month and amount kind, shaped like
 * BudgetAmount and sharing its dated-plan interface.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class IncomePlanAmount : BaseEntity, IHouseholdOwned, IDatedPlanAmount
{
    public Guid HouseholdId { get; set; }
    public Guid CategoryId { get; set; }
    public DateOnly Month { get; set; }
    public BudgetAmountKind Kind { get; set; }
    public decimal Amount { get; set; }
    public Category? Category { get; set; }
}
