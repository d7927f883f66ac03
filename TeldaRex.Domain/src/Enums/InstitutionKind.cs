/*
 * Kinds of financial institution; Unknown is 0, the default when none is set.
 */
namespace TeldaRex.Domain.Enums;

public enum InstitutionKind
{
    Unknown = 0,
    Bank = 1,
    CardIssuer = 2,
    Broker = 3,
    Amc = 4,
    Insurer = 5,
    Government = 6,
    Employer = 7,
    Lender = 8
}
