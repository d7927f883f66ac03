using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Everything the loan detail page loads: the summary, the editable input, its stored terms,
/// the amortisation schedule, the ledger events, the open demands, the bill-calendar rows, and
/// the borrower contacts with their debt share.
/// </summary>
public sealed record LoanDetail(
    LoanSummary Summary,
    LoanInput Input,
    LoanTermsInput Terms,
    LoanSchedule Schedule,
    IReadOnlyList<LoanEventView> Events,
    IReadOnlyList<DemandChoice> OpenDemands,
    IReadOnlyList<LoanBillView> Bills,
    IReadOnlyList<(Guid MemberId, string Name, decimal Percent)> Borrowers);
