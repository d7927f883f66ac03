using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>Which compared offers lead on each measure. Ties lead together.</summary>
public sealed record OfferBest(
    IReadOnlySet<Guid> Emi,
    IReadOnlySet<Guid> PreEmi,
    IReadOnlySet<Guid> TotalInterest,
    IReadOnlySet<Guid> TotalCost,
    IReadOnlySet<Guid> Apr,
    IReadOnlySet<Guid> Charges);
