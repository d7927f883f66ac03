using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>Property list-card row (spec §7.6.1). <see cref="Equity"/> is derived.</summary>
public sealed record PropertySummary(
    Guid Id,
    Guid ManualAssetId,
    string Name,
    PropertyType Type,
    PropertyStatus Status,
    string? City,
    string? Builder,
    decimal AgreementValue,
    decimal CostPaid,
    decimal CostDue,
    decimal MarketValue,
    decimal LoansOutstanding,
    decimal OwnPercent,
    int LoanCount,
    NextPayment Next,
    DateOnly? ExpectedPossessionDate)
{
    /// <summary>Equity = Market Value − Debt (spec §2.4.4, §22.3).</summary>
    public decimal Equity => MarketValue - LoansOutstanding;
}
