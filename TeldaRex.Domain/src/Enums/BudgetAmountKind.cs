namespace TeldaRex.Domain.Enums;

public enum BudgetAmountKind
{
    // The category's standing amount for each month.
    Standing = 0,

    // One month's override of the standing amount, dated the 1st of that month.
    // It is the month's whole budget, not an increment over the standing amount.
    Exception = 1,
}
