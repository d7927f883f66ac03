/*
 * Immutable record holding one dated amount and an outstanding figure, compared by value.
 */
namespace TeldaRex.Domain.Loans;

public sealed record PreEmiMonth(DateOnly Date, decimal Amount, decimal Outstanding);
