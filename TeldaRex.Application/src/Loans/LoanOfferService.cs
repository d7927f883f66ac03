/*
 * Manages a household's home loan offers: it stores them, previews what each would cost, picks the
 * leading offers among those compared, and turns an offer into a loan. Listing and previewing both
 * go through ViewAsync, which asks ReleasesAsync how the amount would be drawn against the linked
 * property's unpaid plan stages and hands that to OfferPreview. Adding and updating validate
 * first, then copy the input onto the entity through ApplyAsync before saving. Conversion reads
 * the stored offer back as input, creates the loan and its terms through the loan service, posts
 * the fees to the property's cost ledger, then links the offer and the loan to each other.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Keeps no state beyond the three injected services. Every offer lookup also filters by
/// householdId, so an offer that belongs to another household is treated as not found.
/// </summary>
public sealed class LoanOfferService(ITeldaRexDbContext db, ILoanService loans, IPropertyService properties) : ILoanOfferService
{
    /// <summary>At most four offers are compared at once.</summary>
    public const int MaxCompared = 4;

    public async Task<IReadOnlyList<OfferView>> ListAsync(
        Guid householdId, DateOnly today, Guid? propertyId = null, CancellationToken ct = default)
    {
        // Institution is included because ToInput reads its DisplayName as the lender name.
        // Ordering by Id keeps the list in a stable order from call to call.
        var rows = await db.LoanOffers
            .Include(o => o.Institution)
            .Where(o => o.HouseholdId == householdId && (propertyId == null || o.PropertyId == propertyId))
            .OrderBy(o => o.Id)
            .ToListAsync(ct);

        var views = new List<OfferView>();
        foreach (var offer in rows)
        {
            var input = ToInput(offer);
            // Offers are previewed one at a time because each view may run its own property and
            // plan queries on the same DbContext, which does not allow parallel operations.
            views.Add(await ViewAsync(householdId, offer.Id, input, today, offer.ConvertedLoanId, ct));
        }
        return views;
    }

    public Task<OfferView> PreviewAsync(
        Guid householdId, OfferInput input, DateOnly today, CancellationToken ct = default)
    {
        Validate(input);
        // A preview is never stored, so its view carries Guid.Empty as its id and no converted
        // loan.
        return ViewAsync(householdId, Guid.Empty, input, today, converted: null, ct);
    }

    public async Task<Guid> AddAsync(Guid householdId, OfferInput input, CancellationToken ct = default)
    {
        // Validation runs before the lender lookup, so bad input throws ArgumentException before
        // the database is touched.
        Validate(input);
        var offer = new LoanOffer { HouseholdId = householdId, Name = input.Name.Trim(), Kind = LoanKind.Home };
        await ApplyAsync(offer, input, ct);
        db.LoanOffers.Add(offer);
        await db.SaveChangesAsync(ct);
        return offer.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid id, OfferInput input, CancellationToken ct = default)
    {
        Validate(input);
        var offer = await FindAsync(householdId, id, ct);
        // A converted offer is frozen. Its numbers were copied into the loan, so editing it
        // afterwards would leave the two disagreeing.
        if (offer.ConvertedLoanId is not null)
        {
            throw new InvalidOperationException("This offer is already a loan; change the loan instead.");
        }

        await ApplyAsync(offer, input, ct);
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        // Unlike FindAsync, a missing offer is not an error here. The false result tells the
        // caller nothing was removed, and that includes an id that belongs to another household.
        var offer = await db.LoanOffers.FirstOrDefaultAsync(o => o.Id == id && o.HouseholdId == householdId, ct);
        if (offer is null)
        {
            return false;
        }

        db.LoanOffers.Remove(offer);
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<Guid> ConvertAsync(
        Guid householdId, Guid id, ConvertOfferInput input, CancellationToken ct = default)
    {
        var offer = await FindAsync(householdId, id, ct);
        // Calling this a second time returns the loan made the first time instead of creating
        // another one.
        if (offer.ConvertedLoanId is { } existing)
        {
            return existing;
        }

        var plan = ToInput(offer);
        // Only a one-time premium that is financed goes into the sanction. For example, an amount
        // of 5,000,000 with a financed one-time premium of 60,000 gives a sanction of 5,060,000.
        // If that premium is recurring, or not financed, the sanction stays at 5,000,000.
        var financed = plan.InsuranceFinanced && !plan.InsuranceRecurring ? plan.InsurancePremium : 0m;

        // Through LoanService, so the loan is created the same way as any other loan.
        var loanId = await loans.AddAsync(
            householdId,
            new LoanInput(
                Name: input.LoanName?.Trim() is { Length: > 0 } name ? name : $"{plan.LenderName ?? plan.Name} home loan",
                Kind: LoanKind.Home,
                LenderName: plan.LenderName,
                MaskedAccountNumber: input.MaskedAccountNumber,
                SanctionedAmount: plan.Amount + financed,
                TenureMonths: plan.TenureMonths,
                AnnualRatePercent: plan.AnnualRatePercent,
                RateType: plan.RateType,
                StartDate: input.StartDate,
                PaymentDay: input.PaymentDay,
                Disbursement: plan.PropertyId is null ? DisbursementPolicy.Single : DisbursementPolicy.Staged,
                Repayment: plan.Repayment,
                InterestMethod: InterestMethod.DailyReducing,
                DayCount: DayCount.Actual365,
                DefaultResetMode: RateResetMode.KeepEmiAdjustTenure,
                PropertyId: plan.PropertyId,
                PayingAccountId: input.PayingAccountId,
                Notes: plan.Notes),
            ct);

        // Only the benchmark, spread, the two charge percentages and the insurance fields come
        // from the offer. Every other positional term is passed as null, and the premium is passed
        // only when it is above zero.
        await loans.SetTermsAsync(householdId, loanId, new LoanTermsInput(
            plan.Benchmark,
            plan.SpreadPercent,
            null,
            null,
            plan.PrepaymentChargePercent,
            plan.ForeclosureChargePercent,
            null,
            null,
            null,
            null,
            null,
            null,
            plan.InsurancePremium > 0 ? plan.InsurancePremium : null,
            plan.InsuranceFinanced,
            null,
            null,
            null,
            null), ct);

        // The offer's costs land on the home's cost ledger.
        if (plan.PropertyId is { } propertyId)
        {
            // Each cost line is written only when its amount is above zero, and each one is tied
            // to the new loan's id.
            if (plan.ProcessingFee > 0)
            {
                await properties.AddCostLineAsync(householdId, propertyId, new CostLineInput(
                    CostLineKind.LoanProcessingFee,
                    $"{plan.LenderName ?? "Lender"} processing fee",
                    plan.ProcessingFee,
                    input.StartDate,
                    plan.LenderName,
                    LoanId: loanId,
                    FinancedIntoLoan: true), ct);
            }
            if (plan.OtherFees > 0)
            {
                await properties.AddCostLineAsync(householdId, propertyId, new CostLineInput(
                    CostLineKind.LoanLegalTechnical,
                    $"{plan.LenderName ?? "Lender"} legal and technical",
                    plan.OtherFees,
                    input.StartDate,
                    plan.LenderName,
                    LoanId: loanId,
                    FinancedIntoLoan: true), ct);
            }
            // This line is marked financed exactly when the premium went into the sanction above.
            // A recurring premium is labelled as its first year.
            if (plan.InsurancePremium > 0)
            {
                await properties.AddCostLineAsync(householdId, propertyId, new CostLineInput(
                    CostLineKind.LoanInsurance,
                    "Loan insurance" + (plan.InsuranceRecurring ? " (first year)" : ""),
                    plan.InsurancePremium,
                    input.StartDate,
                    plan.LenderName,
                    LoanId: loanId,
                    FinancedIntoLoan: financed > 0), ct);
            }
        }

        // The offer is read again after the loan and cost-line calls. Both links, offer to loan
        // and loan to offer, are then written in a single SaveChanges.
        offer = await FindAsync(householdId, id, ct);
        offer.ConvertedLoanId = loanId;
        var loan = await db.Loans.FirstAsync(l => l.Id == loanId, ct);
        loan.OfferId = offer.Id;
        await db.SaveChangesAsync(ct);
        return loanId;
    }

    /// <summary>
    /// For each measure, returns the ids of the offers with the lowest value, because lower is
    /// better on every one of these measures. The pre-EMI measure counts only offers that have
    /// pre-EMI rows. For example, EMIs of 42,000, 41,500 and 41,500 make both 41,500 offers lead.
    /// </summary>
    public OfferBest Best(IReadOnlyList<OfferView> offers)
    {
        // When only one offer is compared there is nothing to beat. A lead that could never
        // happen must not read as one that did, so a singleton leads nothing.
        static IReadOnlySet<Guid> Leaders(IReadOnlyList<OfferView> list, Func<OfferView, decimal?> measure)
        {
            // Offers whose measure is null are dropped before the count. So if only one of two
            // offers has pre-EMI rows, no offer leads on pre-EMI.
            var valued = list.Select(o => (o.Id, V: measure(o))).Where(x => x.V is not null).ToList();
            if (valued.Count < 2)
            {
                return new HashSet<Guid>();
            }
            var best = valued.Min(x => x.V!.Value);
            // Comparing each value to the minimum keeps every tied offer in the set.
            return valued.Where(x => x.V == best).Select(x => x.Id).ToHashSet();
        }

        return new OfferBest(
            Leaders(offers, o => o.Preview.Emi),
            Leaders(offers, o => o.Preview.PreEmi.Count > 0 ? o.Preview.PreEmiTotal : null),
            Leaders(offers, o => o.Preview.TotalInterest),
            Leaders(offers, o => o.Preview.TotalCost),
            Leaders(offers, o => o.Preview.EffectiveAnnualPercent),
            Leaders(offers, o => o.Preview.FeesTotal + o.Preview.InsuranceTotal));
    }

    // ---------- the disbursal the offer would see ---------------------------------------

    /// <summary>
    /// The offer is judged against what the property still has to take, on the day it would be
    /// drawn.
    /// </summary>
    private async Task<OfferView> ViewAsync(
        Guid householdId, Guid id, OfferInput input, DateOnly today, Guid? converted, CancellationToken ct)
    {
        // The preview's schedule is built from today, not from any planned start date. Processing
        // and other fees are summed into a single upfront figure.
        var (releases, releasesBasis) = await ReleasesAsync(householdId, input, today, ct);
        var preview = OfferPreview.Of(new OfferTerms(
            Spec: new LoanSpec(input.Amount, input.AnnualRatePercent, input.TenureMonths, today, 5, input.Repayment),
            UpfrontFees: input.ProcessingFee + input.OtherFees,
            InsurancePremium: input.InsurancePremium,
            InsuranceFinanced: input.InsuranceFinanced,
            InsuranceRecurring: input.InsuranceRecurring,
            Releases: releases));

        return new OfferView(id, input, preview, releases, releasesBasis, converted);
    }

    /// <summary>
    /// The stages still to pay, from the property's plan, each taken at its scheduled value.
    /// With no property, no plan, or nothing left to pay, the whole sanction is assumed released
    /// today rather than inventing stages nobody agreed to. The basis line says which was
    /// assumed, so the assumption is never silent.
    /// </summary>
    private async Task<(IReadOnlyList<PlannedRelease> Releases, string Basis)> ReleasesAsync(
        Guid householdId, OfferInput input, DateOnly today, CancellationToken ct)
    {
        if (input.PropertyId is not { } propertyId)
        {
            return (OfferPreview.ReleasesFor(input.Amount, today, Array.Empty<(string, decimal, DateOnly?)>()),
                "Released in full on the day");
        }

        var property = await db.Properties
            .FirstOrDefaultAsync(p => p.Id == propertyId && p.HouseholdId == householdId, ct);
        var plan = await db.PaymentPlans.Include(p => p.Milestones)
            .FirstOrDefaultAsync(p => p.PropertyId == propertyId, ct);
        // The property lookup is scoped by household, but the plan lookup uses the property id
        // alone. A plan is therefore used only when its property belongs to this household.
        if (property is null || plan is null)
        {
            return (OfferPreview.ReleasesFor(input.Amount, today, Array.Empty<(string, decimal, DateOnly?)>()),
                "Released in full on the day: the property has no payment plan yet");
        }

        // Paid milestones are dropped and the rest are kept in plan order. Each stage amount is
        // worked out by PaymentPlanValidator.AmountOf from the milestone row and the property's
        // agreement value.
        var stages = plan.Milestones
            .Where(m => m.Status != MilestoneStatus.Paid)
            .OrderBy(m => m.Order)
            .Select(m => (
                Name: m.Name,
                Amount: PaymentPlanValidator.AmountOf(
                    new PlanRow(m.Order, m.Name, m.Percent, m.Amount, m.GstApplicable, m.ExpectedDate),
                    property.AgreementValue),
                ExpectedOn: m.ExpectedDate))
            .ToList();

        // The count and property name in the basis text let the reader see which stages the
        // preview spread the amount across.
        return stages.Count == 0
            ? (OfferPreview.ReleasesFor(input.Amount, today, Array.Empty<(string, decimal, DateOnly?)>()),
                "Released in full on the day: every stage is already paid")
            : (OfferPreview.ReleasesFor(input.Amount, today, stages),
                $"Released across the {stages.Count} stages still to pay on {property.Name}");
    }

    // ---------- shared ---------------------------------------------------------------

    private async Task ApplyAsync(LoanOffer o, OfferInput i, CancellationToken ct)
    {
        // The lender is resolved by name through LoanService. When that gives null, the offer
        // keeps no institution, and ToInput later yields a null lender name. The id and the
        // navigation are set together so the tracked entity stays consistent.
        var lender = await LoanService.LenderAsync(db, i.LenderName, ct);
        o.Name = i.Name.Trim();
        o.InstitutionId = lender?.Id;
        o.Institution = lender;
        o.Kind = LoanKind.Home;
        o.Amount = i.Amount;
        o.AnnualRatePercent = i.AnnualRatePercent;
        o.TenureMonths = i.TenureMonths;
        o.RateType = i.RateType;
        o.Repayment = i.Repayment;
        o.InterestMethod = InterestMethod.DailyReducing;
        // Blank turns text that is empty or only whitespace into null and trims the rest, so "  "
        // is stored as null and " base rate " as "base rate".
        o.Benchmark = Blank(i.Benchmark);
        o.SpreadPercent = i.SpreadPercent;
        o.ProcessingFee = i.ProcessingFee;
        o.OtherFees = i.OtherFees;
        o.InsurancePremium = i.InsurancePremium;
        o.InsuranceFinanced = i.InsuranceFinanced;
        o.InsuranceRecurring = i.InsuranceRecurring;
        o.PrepaymentChargePercent = i.PrepaymentChargePercent;
        o.ForeclosureChargePercent = i.ForeclosureChargePercent;
        o.PropertyId = i.PropertyId;
        o.Notes = Blank(i.Notes);
    }

    /// <summary>
    /// Rebuilds an OfferInput from a stored offer, so listing and conversion work from the same
    /// shape as fresh input. The lender name comes from Institution, so callers must have loaded
    /// it, as FindAsync and ListAsync do.
    /// </summary>
    private static OfferInput ToInput(LoanOffer o) => new(
        o.Name, o.Institution?.DisplayName, o.Amount, o.AnnualRatePercent, o.TenureMonths,
        o.RateType, o.Repayment, o.Benchmark, o.SpreadPercent, o.ProcessingFee, o.OtherFees,
        o.InsurancePremium, o.InsuranceFinanced, o.InsuranceRecurring, o.PrepaymentChargePercent,
        o.ForeclosureChargePercent, o.PropertyId, o.Notes);

    /// <summary>
    /// A missing or foreign offer throws InvalidOperationException here, unlike DeleteAsync, which
    /// returns false.
    /// </summary>
    private async Task<LoanOffer> FindAsync(Guid householdId, Guid id, CancellationToken ct) =>
        await db.LoanOffers.Include(o => o.Institution)
            .FirstOrDefaultAsync(o => o.Id == id && o.HouseholdId == householdId, ct)
        ?? throw new InvalidOperationException("That offer no longer exists.");

    /// <summary>
    /// The bounds are inclusive: a rate of 0 or 50 and a tenure of 1 or 480 months all pass. The
    /// amount must be strictly above zero, while fees and premium may be zero.
    /// </summary>
    private static void Validate(OfferInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name))
        {
            throw new ArgumentException("Give the offer a name.");
        }
        if (i.Amount <= 0)
        {
            throw new ArgumentException("The loan amount must be more than zero.");
        }
        if (i.AnnualRatePercent is < 0 or > 50)
        {
            throw new ArgumentException("The rate must be between 0% and 50%.");
        }
        if (i.TenureMonths is < 1 or > 480)
        {
            throw new ArgumentException("The tenure must be between 1 and 480 months.");
        }
        if (i.ProcessingFee < 0 || i.OtherFees < 0 || i.InsurancePremium < 0)
        {
            throw new ArgumentException("Fees and premiums cannot be negative.");
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
