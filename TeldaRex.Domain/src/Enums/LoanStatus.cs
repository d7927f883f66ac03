/*
 * Lifecycle of a loan, from sanction through disbursement to closure, foreclosure or transfer.
 */
namespace TeldaRex.Domain.Enums;

public enum LoanStatus
{
    Sanctioned = 0,
    PartiallyDisbursed = 1,
    FullyDisbursed = 2,
    Closed = 3,
    Foreclosed = 4,
    Transferred = 5
}
