/*
 * Immutable record pairing one financial year with decimal amounts for interest, PreEmiInterest,
 * principal, prepaid and charges.
 */
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Loans;

public sealed record FinancialYearTotals(
    FinancialYear Year,
    decimal Interest,
    decimal PreEmiInterest,
    decimal Principal,
    decimal Prepaid,
    decimal Charges);
