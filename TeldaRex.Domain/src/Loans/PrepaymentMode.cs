/*
 * What a prepayment lowers: the remaining tenure or the EMI amount.
 */
namespace TeldaRex.Domain.Loans;

public enum PrepaymentMode
{
    ReduceTenure,
    ReduceEmi
}
