/*
 * Immutable record pairing a date with a decimal balance, compared by value.
 */
namespace TeldaRex.Domain.Loans;

public sealed record BalancePoint(DateOnly Date, decimal Balance);
