/*
 * Which kind of account a statement belongs to; Unknown is 0.
 */
namespace TeldaRex.Domain.Enums;

public enum StatementKind
{
    Unknown = 0,
    BankAccount = 1,
    CreditCard = 2
}
