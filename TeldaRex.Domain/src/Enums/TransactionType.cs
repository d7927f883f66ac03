/*
 * How a bank row is classified; Unknown is 0, the default until a type is set.
 */
namespace TeldaRex.Domain.Enums;

public enum TransactionType
{
    Unknown = 0,
    Debit = 1,
    Credit = 2,
    Interest = 3,
    Dividend = 4,
    Fee = 5,
    Tax = 6,
    Transfer = 7,
    CardPayment = 8,
    Refund = 9,
    Emi = 10,
    Salary = 11
}
