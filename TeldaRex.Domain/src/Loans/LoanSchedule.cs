using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Loans;

/// <summary>
/// The structured articulation of a loan — its <see cref="Periods"/> together with running totals and the questions
/// asked of it.
/// </summary>
public sealed record LoanSchedule(
    LoanSpec Spec,
    IReadOnlyList<LoanPeriod> Periods,
    decimal TotalDisbursed,
    decimal TotalInterest,
    decimal TotalPrincipalRepaid,
    decimal TotalPrepaid,
    decimal TotalCharges,
    decimal CurrentEmi,
    decimal CurrentRatePercent,
    int MonthsRemaining,
    decimal Outstanding,
    DateOnly? EmiStart,
    DateOnly? ClosureDate,
    DateOnly? OriginalClosureDate,
    IReadOnlyList<string> Notes)
{
    /// <summary>Whether the loan carries a materialised closure and is finished.</summary>
    public bool IsClosed => ClosureDate.HasValue;

    /// <summary>The part of the sanctioned amount not yet disbursed, never below zero.</summary>
    public decimal UndisbursedBalance => Math.Max(0m, Spec.SanctionedAmount - TotalDisbursed);

    /// <summary>
    /// The outstanding balance as of <paramref name="date"/> — the closing balance of the most recent run that ends on or before that date (or the
    /// opening balance of the first run when <paramref name="date"/> precedes it).
    /// </summary>
    public decimal OutstandingOn(DateOnly date)
    {
        LoanPeriod? last = null;
        foreach (LoanPeriod p in Periods)
        {
            // This relies on Periods being in date order: the loop stops at the first run ending
            // after the date, so any later run that does end by then is never examined.
            if (p.To <= date)
            {
                last = p;
            }
            else
            {
                break;
            }
        }

        // A run ending on the date itself counts as finished, so its closing balance is used.
        if (last is not null)
        {
            return last.Closing;
        }

        // Reached only when no run ends on or before the date, meaning the date falls before the
        // end of the first run.
        LoanPeriod? first = Periods.Count > 0 ? Periods[0] : null;
        // Before the first run has closed, the balance is its opening plus what it disbursed, so a
        // date inside the first run sees the money already released. A date before the first run,
        // or an empty schedule, gives zero.
        return first is not null && first.From <= date ? first.Opening + first.Disbursed : 0m;
    }

    /// <summary>The first planned run ending on or after <paramref name="date"/>, or <see langword="null"/>.</summary>
    public LoanPeriod? NextDue(DateOnly date) =>
        Periods.FirstOrDefault(p => p.To >= date && p.Status == LoanEventStatus.Planned);

    /// <summary>Interest paid in a financial year.</summary>
    public decimal InterestPaidIn(FinancialYear year) => Periods.Where(p => p.FinancialYear == year).Sum(p => p.Interest);

    /// <summary>One <see cref="FinancialYearTotals"/> per financial year containing a run, oldest first.</summary>
    public IReadOnlyList<FinancialYearTotals> ByFinancialYear() =>
        Periods.GroupBy(p => p.FinancialYear)
               .OrderBy(g => g.Key)
               .Select(g => new FinancialYearTotals(
                   g.Key,
                   g.Sum(p => p.Interest),
                   g.Where(p => p.Phase == RepaymentPhase.PreEmi).Sum(p => p.Interest),
                   g.Sum(p => p.Principal),
                   g.Sum(p => p.Prepaid),
                   g.Sum(p => p.Charges)))
               .ToList();

    /// <summary>How much interest this schedule avoids relative to the same borrowing without prepayments.</summary>
    public decimal InterestSavedAgainst(LoanSchedule withoutPrepayments) => Math.Max(0m, withoutPrepayments.TotalInterest - TotalInterest);
}
