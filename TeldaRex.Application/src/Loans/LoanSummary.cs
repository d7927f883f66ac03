using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// The shape of one loan as the API returns it — the balance and interest
/// that the engine already worked out, along with the loan itself.
///
/// Why a summary and not the <see cref="Domain.Loans.Loan"/> entity: the
/// entity is what is stored, and a page of loans would need the schedule
/// rows and payment transactions alongside it to give balances. The numbers
/// here come off the engine instead; nothing in this record is stored and
/// then kept in step, so it cannot drift.
/// </summary>
public sealed record LoanSummary(
    Guid Id,
    string Name,
    string Lender,
    LoanKind Kind,
    LoanStatus Status,
    Guid? PropertyId,
    string? PropertyName,
    decimal Sanctioned,
    decimal Disbursed,
    decimal Outstanding,
    decimal CurrentEmi,
    decimal RatePercent,
    RepaymentPhase Phase,
    NextInstalment? Next,
    DateOnly? EmiStart,
    DateOnly? ProjectedClosure,
    DateOnly? OriginalClosure,
    int MonthsRemaining,
    decimal PrincipalRepaid,
    decimal InterestPaid,
    decimal InterestThisYear,
    decimal InterestSaved,
    IReadOnlyList<string> Notes)
{
    /// <summary>What the lender has let them draw but they have not yet.</summary>
    public decimal Undisbursed => Math.Max(0, Sanctioned - Disbursed);

    /// <summary>
    /// How much of what has gone out as a loan has come back as principal,
    /// as a share of what was disbursed. The honest progress figure for a
    /// loan in repayment — the bar's fill on the page.
    /// </summary>
    public decimal PercentRepaid => Disbursed == 0
        ? 0
        : Math.Round(PrincipalRepaid * 100 / Disbursed, 1);

    /// <summary>Whether the loan still has dues to pay — sanctioned, disbursing or in repayment.</summary>
    public bool IsLive => Status is LoanStatus.PartiallyDisbursed or LoanStatus.FullyDisbursed or LoanStatus.Sanctioned;
}
