/*
 * Builds one tax row per Indian financial year for a home loan. Each row holds the year's interest
 * and principal, a Section 24 pool and a Section 80C pool, and each borrower's share of them. The
 * years come from the loan periods, from the years stamp duty was paid, and, when a completion
 * date is given, from the five years starting at completion. Interest from periods that end before
 * the completion year is spread over five equal instalments, claimed from the completion year
 * onward.
 */
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Loans;

public sealed record HomeLoanTaxYear(
    FinancialYear Year,
    bool Projected,
    decimal InterestPaid,
    decimal PrincipalPaid,
    decimal PreConstructionInterestToDate,
    decimal PreConstructionInstalment,
    decimal StampDutyAndRegistration,
    decimal Section24Eligible,
    decimal Section80CEligible,
    IReadOnlyList<BorrowerDeduction> Borrowers)
{
    /// <summary>
    /// These sums use each borrower's capped amounts, so they can be lower than the Eligible pools.
    /// </summary>
    public decimal Section24Claimed => Borrowers.Sum(b => b.Section24);
    public decimal Section80CClaimed => Borrowers.Sum(b => b.Section80C);
}

public sealed record HomeLoanTaxInput(
    IReadOnlyList<LoanPeriod> Periods,
    DateOnly LoanStart,
    DateOnly? Completion,
    bool SelfOccupied,
    IReadOnlyList<(Guid? PersonId, string Name, decimal SharePercent)> Borrowers,
    IReadOnlyList<(DateOnly PaidOn, decimal Amount)> StampDutyAndRegistration,
    DateOnly Today);

public static class IndiaHomeLoanTax
{
    public static IReadOnlyList<HomeLoanTaxYear> Years(HomeLoanTaxInput input)
    {
        // With no borrowers listed, a single row at 100 percent takes the whole pool.
        var borrowers = input.Borrowers.Count > 0 ? input.Borrowers : [(default(Guid?), "You", 100m)];

        FinancialYear? completionFy = input.Completion is { } c ? FinancialYear.Of(c) : null;
        var firstFy = FinancialYear.Of(input.LoanStart);
        // For example, a loan starting in FY 2018 and completing in FY 2024 gets the lower cap,
        // because 2024 > 2018 + 5.
        var interestCap = completionFy is { } cfy && cfy.StartYear > firstFy.StartYear + 5
            ? LateCompletionInterestCap
            : SelfOccupiedInterestCap;

        // Only periods that end strictly before the completion year starts count here; with no
        // completion date this is zero.
        var interestBetweenStartAndCompletion = completionFy is not { } preFy
            ? 0m
            : input.Periods
                .Where(p => p.To < preFy.Start)
                .Sum(p => p.Interest);
        var preConstructionInstalmentAmount = completionFy is null
            ? 0m
            : decimal.Round(interestBetweenStartAndCompletion / PreConstructionInstalments, 2);

        var years = input.Periods.Select(p => p.FinancialYear)
            .Concat(input.StampDutyAndRegistration.Select(s => FinancialYear.Of(s.PaidOn)));

        if (completionFy is { } cfy2)
        {
            // The instalment years get rows even when no loan periods fall in them.
            years = years.Concat(Enumerable.Range(0, PreConstructionInstalments)
                .Select(i => new FinancialYear(cfy2.StartYear + i)));
        }

        var result = new List<HomeLoanTaxYear>();
        // Distinct followed by OrderBy yields one row per year, in ascending order.
        foreach (var fy in years.Distinct().OrderBy(y => y))
        {
            var byFy = input.Periods.Where(p => p.FinancialYear == fy).ToList();
            var interest = byFy.Sum(p => p.Interest);
            var principal = byFy.Sum(p => p.Principal + p.Prepaid);
            var stamp = input.StampDutyAndRegistration.Where(s => fy.Contains(s.PaidOn)).Sum(s => s.Amount);

            // Without a completion date this is false for every year, so the Section 24 pool stays
            // zero.
            bool isFromCompletionYear = completionFy is { } cfy3 && fy.StartYear >= cfy3.StartYear;
            var interestBeforeCompletion = input.Periods
                .Where(p => p.To <= fy.End && (completionFy is not { } cfy4 || p.To < cfy4.Start))
                .Sum(p => p.Interest);
            var preConstructionInstalment =
                isFromCompletionYear && fy.StartYear < completionFy!.Value.StartYear + PreConstructionInstalments
                    ? preConstructionInstalmentAmount
                    : 0m;

            var section24Pool = isFromCompletionYear ? interest + preConstructionInstalment : 0m;
            // Stamp duty counts in the year it is paid, even before completion, but principal
            // counts only from completion.
            var section80CPool = (isFromCompletionYear ? principal : 0m) + stamp;

            // A year is projected if it has not ended by Today or if any of its periods is still
            // planned.
            bool projected = fy.End >= input.Today || byFy.Any(p => p.Status == LoanEventStatus.Planned);

            var borrowerRows = borrowers.Select(b =>
            {
                var share = b.SharePercent / 100m;
                // Each share is rounded on its own, so the borrower amounts can differ from the
                // pool by a few paise.
                var section24 = decimal.Round(section24Pool * share, 2);
                var section80C = decimal.Round(section80CPool * share, 2);
                return new BorrowerDeduction(
                    b.PersonId, b.Name, b.SharePercent,
                    InterestShare: decimal.Round(interest * share, 2),
                    Section24: input.SelfOccupied ? Math.Min(section24, interestCap) : section24,
                    PrincipalShare: decimal.Round(principal * share, 2),
                    Section80C: Math.Min(section80C, Section80CCap));
            }).ToList();

            result.Add(new HomeLoanTaxYear(
                fy, projected, interest, principal,
                PreConstructionInterestToDate: isFromCompletionYear ? interestBetweenStartAndCompletion : interestBeforeCompletion,
                PreConstructionInstalment: preConstructionInstalment,
                StampDutyAndRegistration: stamp,
                Section24Eligible: section24Pool,
                Section80CEligible: section80CPool,
                Borrowers: borrowerRows));
        }

        return result;
    }

    public const int PreConstructionInstalments = 5;
    public const decimal SelfOccupiedInterestCap = 200_000m;
    public const decimal LateCompletionInterestCap = 30_000m;
    public const decimal Section80CCap = 150_000m;
}
