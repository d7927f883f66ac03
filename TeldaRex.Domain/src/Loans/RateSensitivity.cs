/*
 * Immutable record grouping a percent delta, a rate percent, an Emi and a total interest, compared
 * by value.
 */
namespace TeldaRex.Domain.Loans;

public sealed record RateSensitivity(
    decimal DeltaPercent,
    decimal RatePercent,
    decimal Emi,
    decimal TotalInterest);
