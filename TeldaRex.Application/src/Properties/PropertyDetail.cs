using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Properties;

/// <summary>Property detail-page aggregate: every section of the detail page in one payload.</summary>
public sealed record PropertyDetail(
    PropertySummary Summary,
    PropertyInput Input,
    PaymentPlanView Plan,
    IReadOnlyList<DemandView> Demands,
    IReadOnlyList<CostLineView> CostLines,
    IReadOnlyList<FundingView> Funding,
    CostBreakdown Costs,
    FundingSplit Split,
    IReadOnlyList<PropertyLoanCard> Loans,
    IReadOnlyList<TimelineEvent> Timeline,
    IReadOnlyList<ValuationPoint> Valuations,
    IReadOnlyList<(Guid MemberId, string DisplayName, decimal Percent)> Owners,
    IReadOnlyList<FundingPoint> FundingOverTime = null,
    bool ReadyForPossession = false)
{
    /// <summary>Funding-over-time curve points.</summary>
    public IReadOnlyList<FundingPoint> FundingOverTime { get; init; } = FundingOverTime;

    /// <summary>Display-only possession-readiness flag.</summary>
    public bool ReadyForPossession { get; init; } = ReadyForPossession;
}
