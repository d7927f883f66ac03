using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>Property list-card row. <see cref="Equity"/> is derived.</summary>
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
    /// <summary>Equity = Market Value − Debt.</summary>
    public decimal Equity => MarketValue - LoansOutstanding;
}
