using TeldaRex.Domain.Common;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>Home-loan interest + principal, year by year, with each borrower's deductions.
/// <see cref="Current"/> is today's financial year.</summary>
public sealed record HomeLoanTaxReport(IReadOnlyList<HomeLoanTaxLoan> Loans, FinancialYear Current)
{
    /// <summary>The distinct years carried across the entered loans, oldest first.</summary>
    public IReadOnlyList<FinancialYear> Years =>
        Loans.SelectMany(l => l.Years).Select(y => y.Year).Distinct().OrderBy(y => y).ToList();

    /// <summary>Each loan's row for <paramref name="year"/>.</summary>
    public IEnumerable<(HomeLoanTaxLoan Loan, HomeLoanTaxYear Row)> In(FinancialYear year) =>
        Loans.SelectMany(l => l.Years.Where(y => y.Year == year), (l, y) => (l, y));

    /// <summary>The people the selected year's borrowers resolve to (merged by member, else by name), with their
    /// totals: self-occupied interest capped once across their loans, let-out interest in full, then the
    /// per-person 80C cap.</summary>
    public IReadOnlyList<HomeLoanTaxPerson> People(FinancialYear year) =>
        In(year)
            .SelectMany(x => x.Row.Borrowers.Select(b => (x.Loan.SelfOccupied, b)))
            .ToList()
            .GroupBy(r => r.b.MemberId?.ToString() ?? r.b.Name)
            .Select(g =>
            {
                // Self-occupied interest is summed across all of this person's self-occupied loans
                // before the 200,000 cap, so two such loans with 150,000 each give 200,000, not
                // 300,000.
                var occupiedInterest = Math.Min(IndiaHomeLoanTax.SelfOccupiedInterestCap, g.Where(r => r.SelfOccupied).Sum(r => r.b.Section24));
                // Let-out interest is added uncapped and never shares the self-occupied cap.
                var letFullInterest = g.Where(r => !r.SelfOccupied).Sum(r => r.b.Section24);
                // Name and member id come from the first row; rows grouped by member id may carry
                // differing names, and only this one is kept.
                var first = g.First().b;
                // The 80C cap of 150,000 applies to the person's principal total across every
                // loan, self-occupied or let out.
                return new HomeLoanTaxPerson(
                    first.MemberId,
                    first.Name,
                    occupiedInterest + letFullInterest,
                    Math.Min(IndiaHomeLoanTax.Section80CCap, g.Sum(r => r.b.Section80C)),
                    g.Sum(r => r.b.InterestShare),
                    g.Sum(r => r.b.PrincipalShare));
            })
            .OrderBy(p => p.Name)
            .ToList();
}
