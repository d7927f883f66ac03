namespace TeldaRex.Domain.Enums;

public enum CategoryKind
{
    Expense = 0,
    Income = 1,
    // Neither spend nor income — e.g. a transfer between the household's own
    // accounts or a card settlement.
    Transfer = 2
}
