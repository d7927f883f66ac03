namespace TeldaRex.Application.Loans;

/// <summary>
/// The compare page's per-column highlight sets — offer ids that attained each metric's
/// extreme. A metric with all-equal values isn't highlighted (a draw).
/// </summary>
public sealed record OfferBest(
    IReadOnlySet<Guid> Emi,
    IReadOnlySet<Guid> PreEmi,
    IReadOnlySet<Guid> TotalInterest,
    IReadOnlySet<Guid> TotalCost,
    IReadOnlySet<Guid> EffectiveRate,
    IReadOnlySet<Guid> Fees);
