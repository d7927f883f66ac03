/*
 * Builds a tax report for a household's home loans from loan schedules, linked properties and paid
 * purchase costs. Loans, properties and cost lines are each loaded with one query, then each loan
 * is fetched in detail and its yearly figures come from IndiaHomeLoanTax.Years. A set kept across
 * the loop lets each property's costs be counted once.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

public sealed class HomeLoanTaxService : IHomeLoanTaxService
{
    private ITeldaRexDbContext dbContext;
    private ILoanService loanService;

    public HomeLoanTaxService(ITeldaRexDbContext db, ILoanService loans)
    {
        this.dbContext = db;
        this.loanService = loans;
    }

    public async Task<HomeLoanTaxReport> GetAsync(Guid householdId, DateOnly today, CancellationToken ct = default(CancellationToken))
    {
        // Ordering by Id fixes the report order and decides which loan receives a shared
        // property's costs.
        var homeLoans = await this.dbContext.Loans.Where((Domain.Entities.Loan l) =>
          l.HouseholdId == householdId &&
          l.Kind == LoanKind.Home)
            .OrderBy(l => l.Id)
            .Select(l => new
            { l.Id, l.PropertyId })
            .ToListAsync(ct);

        // Loans without a property add nothing here, and Distinct means a property shared by
        // several loans is queried once.
        var propertyIds = homeLoans.Where(i =>
           i.PropertyId.HasValue).Select(i => i.PropertyId.Value).Distinct<Guid>().ToList<Guid>();

        var properties = await this.dbContext.Properties.Where((Domain.Entities.Property p) =>
          propertyIds.Contains(p.Id))
            .ToListAsync(ct);

        // Only paid stamp duty and registration fees count, dated by the paid date or, failing
        // that, the due date.
        var costs = await this.dbContext.PropertyCostLines.Where((Domain.Entities.PropertyCostLine c) =>
           propertyIds.Contains(c.PropertyId) &&
           c.Status == CostLineStatus.Paid &&
           (c.Kind == CostLineKind.StampDuty || c.Kind == CostLineKind.RegistrationFee))
            .Select(c => new
            {
                c.PropertyId,
                Date = c.PaidDate ?? c.DueDate,
                c.Amount
            })
            .ToListAsync(ct);

        // Add returns false for a repeated property, so with two loans on one property the first
        // gets its costs and the second an empty list.
        HashSet<Guid> countedCost = new HashSet<Guid>();
        List<HomeLoanTaxLoan> loans = new List<HomeLoanTaxLoan>();
        foreach (var homeLoan in homeLoans)
        {
            LoanDetail loanDetail = await this.loanService.GetAsync(householdId, homeLoan.Id, today, ct);
            // A loan the loan service returns null for is left out of the report.
            if (loanDetail != null)
            {
                Domain.Entities.Property property = properties.FirstOrDefault((Domain.Entities.Property p) =>
                  p.Id == homeLoan.PropertyId.GetValueOrDefault() &&
                  homeLoan.PropertyId.HasValue);
                // The actual possession date wins over the expected one.
                DateOnly? completion = property?.ActualPossessionDate ?? property?.ExpectedPossessionDate;
                List<(DateOnly Date, decimal Amount)> preConstructionCosts = (property != null && countedCost.Add(property.Id)) ? costs.Where((c) => c.PropertyId == property.Id).Select((c) => (c.Date!.Value, c.Amount)).ToList() : new List<(DateOnly, decimal)>();
                List<(Guid? Person, string Name, decimal Share)> borrowers =
                    loanDetail.Borrowers.Select(b => ((Guid?)b.MemberId, b.Name, b.Percent)).ToList();
                IReadOnlyList<HomeLoanTaxYear> years = IndiaHomeLoanTax.Years(new HomeLoanTaxInput(loanDetail.Schedule.Periods, loanDetail.Input.StartDate,
                  completion,
                  property == null ||
                  !(property.Status == PropertyStatus.LetOut), borrowers, preConstructionCosts, today));
                // Possession is reported as expected when only the expected date is known. The
                // fifth argument to the input record is true unless the property is present and
                // let out.
                loans.Add(new HomeLoanTaxLoan(homeLoan.Id, loanDetail.Summary.Name, property?.Name, completion, !(property?.ActualPossessionDate).HasValue && completion.HasValue, property == null || property.Status != PropertyStatus.LetOut, years));
            }
        }
        // The report is stamped with the financial year containing today.
        return new HomeLoanTaxReport(loans, FinancialYear.Of(today));
    }

}
