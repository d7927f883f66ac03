namespace TeldaRex.Application.Ingestion.Plans;

using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Properties;

/// <summary>
/// A payment milestone ready to be written. Carries a confidence score so the UI can ask the human
/// about the lines the machine was unsure of, rather than silently trusting them.
/// </summary>
public sealed record PlanRowDraft(
    int Order,
    string Name,
    decimal? Percent,
    decimal? Amount,
    bool GstApplicable,
    DateOnly? ExpectedDate,
    double Confidence,
    int? SourcePage,
    string? SourceLine)
{
    /// <summary>
    /// Confidence and the source page and line are dropped here. The stored row keeps only the
    /// milestone's order, name and figures.
    /// </summary>
    public PlanRow ToRow() => new(Order, Name, Percent, Amount, GstApplicable, ExpectedDate);
}

/// <summary>A charge that sits outside the milestones; may or may not count toward cost basis.</summary>
public sealed record PlanCostLineDraft(
    string Name,
    decimal Amount,
    decimal? GstPercent,
    decimal Payable,
    string Section,
    CostLineKind Kind,
    int? SourcePage,
    string? SourceLine)
{
    /// <summary>
    /// Maintenance deposits and anything described as refundable stay off cost basis.
    /// </summary>
    public bool CountsTowardCostBasis => CostLineKinds.CountsTowardCostBasis(Kind, Name);
}
