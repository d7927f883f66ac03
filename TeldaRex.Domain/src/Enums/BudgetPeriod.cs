/*
 * Whether a budget amount covers a month or a year; Monthly is the default.
 */
namespace TeldaRex.Domain.Enums;

public enum BudgetPeriod
{
    Monthly = 0,
    Yearly = 1
}
