/*
 * Immutable record describing one holding's loss, holding term and estimated tax saving.
 */
namespace TeldaRex.Application.Analytics;

public sealed record HarvestIdeaView(
    string Symbol,
    string Name,
    string AccountName,
    decimal Quantity,
    decimal LossInr,
    bool IsLongTerm,
    decimal EstTaxSaved
);
