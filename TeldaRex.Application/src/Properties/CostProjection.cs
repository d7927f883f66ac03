/*
 * Immutable records carry funding entries, a paid-versus-due cost breakdown and a split of funding
 * sources. Their totals are worked out on each access from the stored parts, so callers supply
 * only the components.
 */
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

public sealed record FundingView(
    Guid Id,
    DateOnly Date,
    decimal Amount,
    FundingSource Source,
    Guid? DemandId,
    Guid? CostLineId,
    string Target,
    string AccountName,
    Guid? LoanEventId,
    string? Notes);

public sealed record CostBreakdown(
    decimal AgreementValue,
    decimal BuilderPaid,
    decimal BuilderDue,
    decimal GstPaid,
    decimal GstDue,
    decimal OtherPaid,
    decimal OtherDue,
    decimal ImprovementsPaid,
    decimal ImprovementsDue,
    IReadOnlyList<CostByKind> ByKind)
{
    public decimal TotalPaid => BuilderPaid + GstPaid + OtherPaid + ImprovementsPaid;
    public decimal TotalDue => BuilderDue + GstDue + OtherDue + ImprovementsDue;
    /// <summary>
    /// Covers only the four paid/due pairs; ByKind is not added in.
    /// </summary>
    public decimal TotalCost => TotalPaid + TotalDue;
}

public sealed record CostByKind(string Label, decimal Paid, decimal Due);

public sealed record FundingSplit(
    decimal FromBank,
    decimal FromInvestments,
    decimal FromLoans,
    decimal Other,
    IReadOnlyList<LoanFunding> ByLoan)
{
    /// <summary>
    /// Loans are the one source left out of Own, so Own plus FromLoans gives Total.
    /// </summary>
    public decimal Own => FromBank + FromInvestments + Other;
    public decimal Total => Own + FromLoans;
    /// <summary>
    /// With Own 1 and Total 3, 100/3 rounds to 33.3. A zero Total returns 0 instead of dividing by
    /// zero.
    /// </summary>
    public decimal OwnPercent => Total == 0m ? 0m : Math.Round(Own * 100m / Total, 1);
}
