using TeldaRex.Domain.Services;

namespace TeldaRex.Domain.Loans;

/// <summary>
/// What an offer actually looks like when its money lands in stages: the equal monthly instalment,
/// every month the rupees sit earning interest first, and what the whole thing costs, measured as one
/// effective annual rate so two offers can be compared like for like, with insurance and fees folded
/// into the cost.
/// The disbursal schedule you type in is replayed by the same engine that replays the real EMIs, so the
/// figure here is what the loan will cost if every date and amount comes true.
/// </summary>
public sealed record OfferPreview(
    /// <summary>The equal monthly instalment once drawdown is complete.</summary>
    decimal Emi,
    /// <summary>Every interest-only month before it: the released money earning interest, nothing else.</summary>
    IReadOnlyList<PreEmiMonth> PreEmi,
    /// <summary>Interest paid over the borrowing, pre-EMI months included.</summary>
    decimal TotalInterest,
    /// <summary>The rupees of insurance this loan carries: the premium, times every policy year when it is
    /// chargeable each year as opposed to one-off. Zero when there is no cover.</summary>
    decimal InsuranceTotal,
    /// <summary>File charge, legal charge and the rest of the disbursal deductions. Known before a single
    /// instalment is paid, so the month they land in is not something to estimate.</summary>
    decimal FeesTotal,
    /// <summary>Interest, the insurance premium, and the fees — everything the loan costs to take, and the
    /// figure the borrower actually lives with.</summary>
    decimal TotalCost,
    /// <summary>Every rupee paid out: pre-EMI payments, EMIs, prepayments and charges, plus the fees and any
    /// insurance paid outside the loan.</summary>
    decimal TotalPaid,
    /// <summary>
    /// The annual cost of the borrowing once fees and insurance are added and the rupees are measured
    /// against the dates they were actually released rather than what was sanctioned. Null when no rate
    /// could be found.
    /// </summary>
    decimal? EffectiveAnnualPercent,
    /// <summary>First EMI date, once drawdown has been keyed; no EMI is scheduled before then, and the
    /// pre-EMI payments are where the rupees live until it is.</summary>
    DateOnly? EmiStart,
    /// <summary>The date the EMI falls due for the last time — the day the loan closes.</summary>
    DateOnly? Closure,
    /// <summary>The periods after the pre-EMI months: instalments charged from <see cref="EmiStart"/> up to
    /// and including <see cref="Closure"/>.</summary>
    int Instalments,
    /// <summary>Outstanding balance at the end of every period, pre-EMI months included: the figure the
    /// borrower watches come down.</summary>
    IReadOnlyList<BalancePoint> Balance,
    /// <summary>The instalment and interest recomputed at each of <see cref="SensitivityDeltas"/>, up and
    /// down, so a change in rate reads as a range next to the single figure.</summary>
    IReadOnlyList<RateSensitivity> Sensitivity,
    /// <summary>The period-by-period schedule this preview was read from, kept alongside it so the number
    /// and any picture of the number cannot come from two different replays of the same inputs.</summary>
    LoanSchedule Schedule)
{
    /// <summary>
    /// Sum of every interest-only payment in the schedule. It is zero when the last release comes
    /// before any pre-EMI period asks for a payment.
    /// </summary>
    public decimal PreEmiTotal => PreEmi.Sum(p => p.Amount);

    /// <summary>The biggest single interest-only bill: the figure a borrower should plan the account for,
    /// not the rupees released during the drawdown.</summary>
    public decimal PreEmiPeak => PreEmi.Count == 0 ? 0 : PreEmi.Max(p => p.Amount);

    /// <summary>
    /// Percentage points the annual rate is moved by for <see cref="Sensitivity"/>: half a point and a
    /// full point, down as well as up, so the result is a range rather than only the worse figure.
    /// Moves that would take the rate below zero are skipped.
    /// </summary>
    public static readonly decimal[] SensitivityDeltas = [-1m, -0.5m, 0.5m, 1m];

    /// <summary>
    /// One offer, turned into the equal instalment the borrower will actually pay and what the loan
    /// costs over its whole life.
    /// </summary>
    public static OfferPreview Of(OfferTerms terms)
    {
        // Validated before the sanctioned amount is overwritten below, so the check runs on the
        // amount as supplied.
        var spec = terms.Spec;
        spec.Validate();

        // With no release there is no first drawdown date to anchor fees, premiums or the
        // effective rate, so an empty list is rejected rather than previewed.
        var releases = terms.Releases;
        if (releases.Count == 0)
            throw new ArgumentException("An offer needs at least one release of money.", nameof(terms));

        // A one-off insurance premium financed into the loan is simply another draw on its sanction and
        // arrives with the first release, so the schedule carries it without any special-casing. A premium
        // paid from the account does not: the loan is smaller.
        var premium = terms.InsuranceFinanced && !terms.InsuranceRecurring ? terms.InsurancePremium : 0m;
        // Releases may arrive in any order. Indexes 0 and ^1 below assume ascending dates, and so
        // does the effective-rate cash flow list.
        var ordered = releases.OrderBy(r => r.Date).ToList();
        var firstDrawdown = ordered[0].Date;

        // The sanction is rebuilt from the releases plus any financed one-off premium, so the
        // replay never draws more or less than the schedule actually releases.
        spec = spec with { SanctionedAmount = ordered.Sum(r => r.Amount) + premium };

        var events = ordered
            .Select(r => LoanEvent.Disbursement(r.Date, r.Amount, LoanEventStatus.Planned, r.Label))
            .ToList();
        // A financed premium is its own disbursement on the first drawdown date, rather than being
        // added to the first release, so its label stays visible in the schedule.
        if (premium > 0)
            events.Add(LoanEvent.Disbursement(firstDrawdown, premium, LoanEventStatus.Planned,
                "Loan insurance (financed)"));

        // This replay and every sensitivity replay use the same event list, so they differ only in
        // rate.
        var schedule = LoanReplay.Run(spec, events);

        var lastRelease = ordered[^1].Date;
        // Every period outside the pre-EMI phase; its count is the instalment count reported.
        var tenure = schedule.Periods.Where(p => p.Phase is not RepaymentPhase.PreEmi).ToList();

        // The first instalment charged on or after the last release: the instalment in force once the loan
        // has reached its full size. Falls back to the latest charged instalment, then to the replay's own
        // current EMI, only when there is no such instalment at all.
        var firstSettled = tenure.FirstOrDefault(p => p.From >= lastRelease);
        // An EMI read before the last release would reflect only part of the loan, which is why
        // the search starts at that release.
        var emi = firstSettled?.Emi ?? tenure.LastOrDefault()?.Emi ?? schedule.CurrentEmi;

        // Every pre-EMI period that asked for a payment, in date order.
        var preEmi = schedule.Periods
            .Where(p => p.Phase is RepaymentPhase.PreEmi && p.Payment > 0)
            .Select(p => new PreEmiMonth(p.To, p.Payment, p.Closing))
            .ToList();

        // Policy years over the tenure, a part year counting as a whole one: a recurring premium is paid
        // once in each.
        var policyYears = (spec.TenureMonths + 11) / 12;
        // 240 months gives 20 policy years, and 241 gives 21.
        // A one-off premium is counted once, financed or not.
        var insuranceTotal = terms.InsuranceRecurring ? terms.InsurancePremium * policyYears : terms.InsurancePremium;

        // Every rupee the schedule asks for: pre-EMI payments, EMIs, prepayments and charges.
        var schedulePaid = schedule.Periods.Sum(p => p.Payment + p.Prepaid + p.Charges);
        // The insurance the schedule does not already carry. A recurring premium is always paid
        // outside, a financed one-off is already inside the EMIs, and an unfinanced one-off is
        // paid outside.
        var insuranceOutsideLoan = terms.InsuranceRecurring ? insuranceTotal : terms.InsuranceFinanced ? 0m : terms.InsurancePremium;

        // Every outlay of the borrowing as a negative cash flow on its own date, every rupee released as a
        // positive one, with the file charge and each chargeable premium set against the offer as the user
        // keyed them rather than folded into the balance.
        var flows = new List<CashFlow>(ordered.Select(r => new CashFlow(r.Date, r.Amount)));
        // Fees are money the borrower gives up at the first drawdown, so they lower the net amount
        // received and push the effective rate above the nominal one.
        if (terms.UpfrontFees > 0)
            flows.Add(new CashFlow(firstDrawdown, -terms.UpfrontFees));

        // Chargeable premiums the borrower pays themselves. A renewable premium falls due on each of its
        // years, so the effective rate sets their actual dates against the disbursals rather than the same
        // rupees at month zero; a one-off premium is paid on the drawdown date.
        if (terms.InsuranceRecurring)
            for (int year = 0; year < policyYears; year++)
                flows.Add(new CashFlow(firstDrawdown.AddYears(year), -terms.InsurancePremium));
        else if (!terms.InsuranceFinanced && terms.InsurancePremium > 0)
            flows.Add(new CashFlow(firstDrawdown, -terms.InsurancePremium));

        // Each period with any outflow becomes one negative flow on its end date. Periods paying
        // nothing are left out so they add no zero-value dates.
        flows.AddRange(schedule.Periods.Where(p => p.Payment + p.Prepaid + p.Charges > 0).Select(p => new CashFlow(p.To, -(p.Payment + p.Prepaid + p.Charges))));
        // This can return null when no rate is found, and the preview then carries a null
        // effective rate. The result is a fraction; it is turned into a percentage rounded to 2
        // places below.
        var xirr = XirrCalculator.Compute(flows);

        // The schedule is replayed per delta and the first instalment charged on or after the last release
        // is read off it, falling back to the replay's current EMI.
        var sensitivity = SensitivityDeltas
            .Where(d => spec.AnnualRatePercent + d >= 0)
            .Select(d =>
            {
                // The amount is not recomputed per delta, because the spec was already rebuilt
                // above. Only the rate moves: at 8.5% the deltas give 7.5, 8, 9 and 9.5.
                var shifted = LoanReplay.Run(spec with { AnnualRatePercent = spec.AnnualRatePercent + d }, events);
                // The same settled-instalment rule as the main EMI, without the middle fallback to
                // the latest instalment.
                var settled = shifted.Periods.FirstOrDefault(p => p.Phase is not RepaymentPhase.PreEmi && p.From >= lastRelease);
                return new RateSensitivity(
                    d,
                    spec.AnnualRatePercent + d,
                    settled?.Emi ?? shifted.CurrentEmi,
                    shifted.TotalInterest);
            })
            .ToList();

        // TotalCost counts the insurance total whether or not it was financed. TotalPaid adds only
        // insurance paid outside the loan, because a financed premium is already inside the
        // schedule's payments.
        return new OfferPreview(
            emi,
            preEmi,
            schedule.TotalInterest,
            insuranceTotal,
            terms.UpfrontFees,
            TotalCost: schedule.TotalInterest + terms.UpfrontFees + insuranceTotal,
            TotalPaid: schedulePaid + terms.UpfrontFees + insuranceOutsideLoan,
            xirr is null ? null : Math.Round((decimal)xirr.Value * 100m, 2),
            schedule.EmiStart,
            schedule.ClosureDate,
            tenure.Count,
            schedule.Periods.Select(p => new BalancePoint(p.To, p.Closing)).ToList(),
            sensitivity,
            schedule);
    }

    /// <summary>
    /// Releases money one stage at a time, so an under-construction flat is drawn as the stages are
    /// reached rather than up front.
    /// </summary>
    /// <param name="amount">Sanctioned amount as entered, before any financed insurance premium.</param>
    /// <param name="start">First stage date.</param>
    /// <param name="stages">Label, percentage and optional explicit date per stage. Percentages are
    /// relative; the last stage is topped up to the exact amount so the split rounds but never loses
    /// or invents a rupee. A date before <paramref name="start"/> is ignored.</param>
    /// <param name="gapMonths">Months between consecutive releases when a stage has no date of its own.</param>
    public static IReadOnlyList<PlannedRelease> ReleasesFor(
        decimal amount,
        DateOnly start,
        IReadOnlyList<(string Label, decimal Percent, DateOnly? At)> stages,
        int gapMonths = 3)
    {
        // Stages with zero or negative percent are dropped before weighting, so they neither take
        // a date nor consume a gap.
        var configured = stages.Where(s => s.Percent > 0).ToList();
        // With no usable stage, or with a non-positive amount, the whole amount is released at
        // once on the start date.
        if (configured.Count == 0 || amount <= 0)
            return [new PlannedRelease(start, amount, "Full release")];

        // Percentages are weights against their own sum, so 1, 1, 2 splits the same as 25, 25, 50.
        var total = configured.Sum(s => s.Percent);
        var releases = new List<PlannedRelease>();
        var cursor = start;
        decimal released = 0;

        for (var i = 0; i < configured.Count; i++)
        {
            var (label, percent, at) = configured[i];
            // A stage keyed on or after start keeps its date. Otherwise the stage lands gapMonths
            // after the previous release; only a first stage with no date at all lands on start
            // itself.
            var date = at is { } keyed && keyed >= start ? keyed : cursor.AddMonths(i == 0 && at is null ? 0 : gapMonths);
            // Releases never go backwards: a keyed date earlier than the previous release is
            // pulled up to that release.
            if (date < cursor)
                date = cursor;

            // Each portion is rounded to whole rupees and the last one takes the remainder: 1000
            // over three equal stages gives 333, 333, 334.
            var portion = i == configured.Count - 1 ? amount - released : Math.Round(amount * percent / total, 0, MidpointRounding.AwayFromZero);
            released += portion;
            releases.Add(new PlannedRelease(date, portion, label));
            // The cursor follows the date actually used, so gaps count from the previous release,
            // not from start.
            cursor = date;
        }

        return releases;
    }
}
