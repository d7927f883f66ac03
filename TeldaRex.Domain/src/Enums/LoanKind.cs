/*
 * The purpose of a loan; Home is 0, so an unset kind reads as Home.
 */
namespace TeldaRex.Domain.Enums;

public enum LoanKind
{
    Home = 0,
    TopUp = 1,
    LoanAgainstProperty = 2,
    Car = 3,
    Personal = 4,
    Education = 5,
    Other = 6
}
