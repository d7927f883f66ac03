using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaRex.Domain.Loans;

/// <summary>
/// Turns a loan's facts into a schedule. Pure: everything is computed here, from
/// the events given.
///
/// <para>One period runs from one payment date to the next. Before the EMI starts
/// only the interest is due (Pre-EMI). The EMI starts once the sanction is fully
/// disbursed or at an explicit EMI start date. A balance left after the last
/// scheduled EMI keeps the schedule running until that balance is cleared.</para>
/// </summary>
public static class LoanReplay
{
    /// <summary>A safety bound on the loop; this stops a nonsense input from
    /// producing an unbounded list.</summary>
    public const int MaxPeriods = 1200;

    public static LoanSchedule Run(LoanSpec spec, IEnumerable<LoanEvent> events, DateOnly? projectTo = null)
    {
        spec.Validate();
        var policy = spec.RoundingPolicy;
        var resolved = Resolve(events);
        var notes = new List<string>();

        var disbursements = resolved.Where(e => e.Kind == LoanEventKind.Disbursement).ToList();
        if (disbursements.Count == 0)
        {
            notes.Add("Nothing disbursed yet; the schedule starts with the first disbursement.");
            return Empty(spec, notes);
        }

        // The first period opens at the earliest event, even one before any disbursement. Until
        // money is disbursed the principal is zero and nothing accrues.
        var firstDate = resolved[0].Date < disbursements[0].Date ? resolved[0].Date : disbursements[0].Date;
        // Payments start on the first payment day after the first disbursement.
        var paymentFloor = NextPaymentDate(disbursements[0].Date, spec.PaymentDay);

        DateOnly? sanctionDate = null;
        decimal cumulative = 0m;
        foreach (var d in disbursements)
        {
            cumulative += d.Amount;
            // The sanction date is the first disbursement that brings the running total up to the
            // sanctioned amount. Overshooting also counts.
            if (sanctionDate is null && cumulative >= spec.SanctionedAmount) sanctionDate = d.Date;
        }

        var startEvent = resolved.FirstOrDefault(e => e.Kind == LoanEventKind.EmiStart);
        DateOnly? startDate = startEvent?.Date ?? spec.EmiStartDate;
        // Non-Pre-EMI policies pay instalments from the first payment date. Pre-EMI uses an
        // explicit start (event before spec), else the payment date after full disbursement, else
        // none.
        DateOnly? emiStart =
            spec.Repayment != RepaymentPolicy.PreEmiThenEmi ? paymentFloor
            : startDate is not null ? AlignToPaymentDate(startDate.Value, spec.PaymentDay)
            : sanctionDate is not null ? NextPaymentDate(sanctionDate.Value, spec.PaymentDay)
            : null;
        // An EMI can never start before the first payment date after the first disbursement.
        if (emiStart is not null && emiStart.Value < paymentFloor)
            emiStart = paymentFloor;

        // This is only an initial capacity, sized at the tenure plus two years of slack, capped by
        // the bound.
        var periods = new List<LoanPeriod>(Math.Min(MaxPeriods, spec.TenureMonths + 24));
        decimal principal = 0m;
        decimal rate = spec.AnnualRatePercent;
        decimal emi = 0m;
        int remaining = 0;
        bool emiComputed = false;
        decimal totalDisbursed = 0m, totalInterest = 0m, totalPrincipal = 0m, totalPrepay = 0m, totalFees = 0m;
        DateOnly? closedOn = null;
        int periodNo = 0;
        int ev = 0;
        DateOnly from = firstDate;
        DateOnly to = paymentFloor;
        bool interestOnlyNotedOnEmi = false;

        while (periodNo < MaxPeriods)
        {
            decimal principalBefore = principal;
            decimal rateAtStart = rate;
            decimal disbursed = 0m;
            decimal interestThisPeriod = 0m;
            decimal emiTopUp = 0m;
            decimal prepaid = 0m;
            decimal charges = 0m;
            decimal adjustments = 0m;
            decimal repayments = 0m;
            bool sawAnyRepayment = false, anyRepaymentActual = false;
            bool hadPrepayment = false, disbursedNow = false;
            decimal? newRateApplied = null;
            RateResetMode? resetApplied = null;
            PrepaymentMode? prepaymentModeApplied = null;

            // --- Walk the events that fall in (from, to], in order. ---
            // Interest is earned only while something is outstanding, and is counted
            // at the rate that was current over each stretch.
            DateOnly intervalStart = from;
            // The floor of 1 keeps the monthly reducing disbursement top-up below from dividing by zero.
            int days = Math.Max(1, EmiMath.Days(from, to, spec.DayCount));

            while (ev < resolved.Count && resolved[ev].Date <= to)
            {
                var e = resolved[ev++];
                // Events dated before the period start, possible only in the first period, are
                // treated as happening at its start, so no stretch has negative days.
                var eventDate = e.Date < intervalStart ? intervalStart : e.Date;
                interestThisPeriod += Accrue(spec, principal, rate, intervalStart, eventDate);
                intervalStart = eventDate;

                switch (e.Kind)
                {
                    case LoanEventKind.Disbursement:
                        principal += e.Amount;
                        disbursed += e.Amount;
                        totalDisbursed += e.Amount;
                        disbursedNow = true;
                        // On a monthly reducing balance, a disbursement earns interest for the rest of the period.
                        if (spec.Interest == InterestMethod.MonthlyReducing)
                            emiTopUp += e.Amount * rateAtStart / 1200m * EmiMath.Days(eventDate, to, spec.DayCount) / days;
                        break;
                    case LoanEventKind.RateChange
                        when e.NewAnnualRatePercent is { } newRate && newRate >= 0m:
                        rate = newRate;
                        newRateApplied = newRate;
                        resetApplied = e.ResetMode ?? spec.DefaultReset;
                        break;
                    case LoanEventKind.Prepayment:
                        var applied = Math.Min(e.Amount, principal);
                        principal -= applied;
                        prepaid += applied;
                        totalPrepay += applied;
                        charges += e.Charges;
                        totalFees += e.Charges;
                        // A prepayment without a mode shortens the tenure.
                        prepaymentModeApplied = e.PrepaymentMode ?? PrepaymentMode.ReduceTenure;
                        hadPrepayment = true;
                        break;
                    case LoanEventKind.Fee:
                        charges += e.Amount;
                        totalFees += e.Amount;
                        break;
                    case LoanEventKind.Adjustment:
                        principal += e.Amount;
                        adjustments += e.Amount;
                        break;
                    case LoanEventKind.Repayment:
                        repayments += e.Amount;
                        sawAnyRepayment = true;
                        anyRepaymentActual |= e.Status == LoanEventStatus.Actual;
                        break;
                    case LoanEventKind.EmiStart:
                        break; // start date only
                }
            }

            interestThisPeriod += Accrue(spec, principal, rate, intervalStart, to);
            if (spec.Interest == InterestMethod.MonthlyReducing)
                interestThisPeriod = principalBefore * rateAtStart / 1200m + emiTopUp;
            interestThisPeriod = policy.Interest(interestThisPeriod);

            // Only Pre-EMI loans have a Pre-EMI phase. It ends with the period whose closing date
            // reaches the EMI start.
            var phase = spec.Repayment != RepaymentPolicy.PreEmiThenEmi
                || (emiStart is not null && to >= emiStart.Value)
                    ? RepaymentPhase.Emi : RepaymentPhase.PreEmi;

            // --- The EMI for this period. ---
            if (phase == RepaymentPhase.Emi)
            {
                if (!emiComputed)
                {
                    remaining = spec.TenureMonths;
                    // Full-EMI bases the first instalment on the whole sanctioned amount, even
                    // while only part is disbursed.
                    var baseForEmi = spec.Repayment == RepaymentPolicy.FullEmi ? spec.SanctionedAmount : principal;
                    emi = policy.Emi(EmiMath.Emi(baseForEmi, rate, remaining));
                    emiComputed = true;
                }
                else
                {
                    // Recompute when more money is disbursed.
                    // Full-EMI loans keep the original schedule when a plain disbursement is entered.
                    bool recalc = spec.Repayment != RepaymentPolicy.FullEmi && disbursedNow;
                    if (recalc)
                    {
                        // Adding back this period's prepayments gives the balance after
                        // disbursements but before prepayments. The new EMI is then spread over
                        // the instalments still remaining.
                        var bal = principal + prepaid; // balance as at the start of the period
                        emi = policy.Emi(EmiMath.Emi(bal, rate, Math.Max(1, remaining)));
                    }
                }

                // A fixed EMI smaller than the interest means the loan cannot progress.
                if (emi <= interestThisPeriod && principal > 0m)
                {
                    emi = policy.Emi(EmiMath.Emi(principal, rate, Math.Max(1, remaining)));
                    if (!interestOnlyNotedOnEmi) notes.Add($"{to:yyyy-MM-dd}: the EMI was below the interest due and was recomputed.");
                }
            }

            // --- What is due, and what is paid against it. ---
            decimal due;
            LoanEventStatus status;
            if (sawAnyRepayment)
            {
                // Posted repayments replace the computed instalment entirely. The period counts as
                // actual if any one of them is actual.
                due = repayments;
                status = anyRepaymentActual ? LoanEventStatus.Actual : LoanEventStatus.Planned;
            }
            else
            {
                // With no repayment posted, a period earns interest that falls due.
                due = phase == RepaymentPhase.PreEmi ? interestThisPeriod
                    : remaining <= 1 ? policy.Balance(principal + interestThisPeriod)
                    : Math.Min(emi, policy.Balance(principal + interestThisPeriod));
                status = LoanEventStatus.Planned;
            }

            // The part of the payment left after interest, which is what reduces principal. When it
            // is negative, the principal update below adds the unpaid interest to the balance.
            decimal principalPaid = due - interestThisPeriod;
            bool shortpaid = principalPaid < 0m;          // the rest of the interest waits
            // Caps the principal part at the balance, so an overpayment is cut down to balance
            // plus interest.
            if (principalPaid > principal)                // never repay more than the loan
            {
                principalPaid = principal;
                due = policy.Balance(principal + interestThisPeriod);
            }

            principal = policy.Balance(principal - principalPaid);

            totalInterest += interestThisPeriod;
            totalPrincipal += principalPaid;

            // --- Carry the schedule forward. ---
            if (phase == RepaymentPhase.Emi && emiComputed)
            {
                // The count never goes below zero.
                if (remaining > 0) remaining--;
                if (principal > 0m)
                {
                    // A reset changes the EMI at this point. How depends on the policy.
                    if (newRateApplied is not null)
                    {
                        // MonthsFor yields nothing when the EMI cannot pay the balance down within
                        // MaxPeriods at the new rate. That case falls through to raising the EMI.
                        if (resetApplied == RateResetMode.KeepEmiAdjustTenure
                            && EmiMath.MonthsFor(principal, rate, emi, MaxPeriods) is { } n)
                        {
                            remaining = n;
                        }
                        else
                        {
                            if (resetApplied == RateResetMode.KeepEmiAdjustTenure)
                                notes.Add($"{to:yyyy-MM-dd}: the EMI no longer covers the interest at {rate}%; the EMI was raised instead of the tenure.");
                            emi = policy.Emi(EmiMath.Emi(principal, rate, Math.Max(1, remaining)));
                        }
                    }

                    if (hadPrepayment)
                    {
                        if (prepaymentModeApplied == PrepaymentMode.ReduceTenure)
                        {
                            if (EmiMath.MonthsFor(principal, rate, emi, MaxPeriods) is { } afterPrepay)
                                remaining = Math.Min(remaining, afterPrepay);
                        }
                        else
                            emi = policy.Emi(EmiMath.Emi(principal, rate, Math.Max(1, remaining)));
                    }

                    // The last EMI is, by design, the one that ends the loan. Past that point
                    // the balance is settled in full (the branch above pays balance + interest).
                    if (remaining == 0)
                    {
                        // Holding the count at 1 makes every later period the final instalment, so
                        // the next period settles the whole balance.
                        remaining = 1;
                        // The flag also silences the note that the EMI was below the interest due from then on.
                        if (!interestOnlyNotedOnEmi) { interestOnlyNotedOnEmi = true; notes.Add("A balance remained after the last scheduled EMI; the schedule runs on until it is cleared."); }
                    }
                }
            }

            periods.Add(new LoanPeriod(
                periodNo + 1, from, to, phase, status,
                rate, principalBefore, disbursed,
                interestThisPeriod, due, principalPaid,
                prepaid, charges, adjustments, principal, emi, remaining, shortpaid));

            // Closing is checked after recording the period, so the closing period is included.
            // Any balance below zero is reset to zero.
            if (principal <= 0m) { closedOn = to; principal = 0m; break; }

            // Pre-EMI with no EMI start in sight: past the last known event (and any
            // projection date) there is nothing to add, so stop rather than run to the
            // end of time on empty months.
            if (phase == RepaymentPhase.PreEmi && emiStart is null && ev >= resolved.Count)
            {
                if (projectTo is null || to >= projectTo.Value) { notes.Add("The EMI has not started: the loan is not fully disbursed and no EMI start date is set, so Pre-EMI is shown up to the last known event."); break; }
            }

            from = to;
            // AddMonths clamps to the month's last day, and the clamped day carries forward. A
            // payment day of 31 goes to 31 Jan, then 28 Feb, then 28 Mar from that point on.
            to = to.AddMonths(1);
            periodNo++;
        }

        // A schedule that reached the safety bound without closing should say so.
        if (closedOn is null && periods.Count >= MaxPeriods)
            notes.Add($"Stopped after {MaxPeriods} periods without closing.");

        return new LoanSchedule(
            spec,
            periods,
            totalDisbursed,
            totalInterest,
            totalPrincipal,
            totalPrepay,
            totalFees,
            emi,
            rate,
            remaining,
            principal,
            emiStart,
            closedOn,
            emiStart is null ? null : emiStart.Value.AddMonths(spec.TenureMonths - 1),
            notes);
    }

    /// <summary>
    /// Drops events that a later event supersedes and orders the rest by date,
    /// then by kind, then by their order in the input.
    /// </summary>
    public static IReadOnlyList<LoanEvent> Resolve(IEnumerable<LoanEvent> events)
    {
        var all = events.ToList();
        // Only the id an event names is dropped. In a chain A, then B superseding A, then C
        // superseding B, only C remains.
        var superseded = all.Where(e => e.SupersedesId is not null).Select(e => e.SupersedesId!.Value).ToHashSet();
        return all
            .Where(e => !superseded.Contains(e.Id))
            .Select((e, i) => (e, i))
            .OrderBy(x => x.e.Date).ThenBy(x => Order(x.e.Kind)).ThenBy(x => x.i)
            .Select(x => x.e)
            .ToList();
    }

    // At the same date, money is disbursed first, then adjustments, fees, rate
    // changes, prepayments and an EMI start. A repayment is posted at the end of
    // the day — i.e. after any rate change or prepayment held on that date.
    private static int Order(LoanEventKind k) => k switch
    {
        LoanEventKind.Disbursement => 0,
        LoanEventKind.Adjustment => 1,
        LoanEventKind.Fee => 2,
        LoanEventKind.RateChange => 3,
        LoanEventKind.Prepayment => 4,
        LoanEventKind.EmiStart => 5,
        LoanEventKind.Repayment => 6,
        _ => 7,
    };

    /// <summary>
    /// Interest over a stretch of days. Monthly reducing is not accrued day by day;
    /// it is settled in one piece at the month end, on the balance as at the start.
    /// </summary>
    private static decimal Accrue(LoanSpec spec, decimal principal, decimal rate,
        DateOnly from, DateOnly to)
    {
        // For the monthly reducing method, this returns zero and Run computes the whole
        // amount at the period end.
        if (spec.Interest == InterestMethod.MonthlyReducing) return 0m;
        return EmiMath.InterestForDays(principal, rate, EmiMath.Days(from, to, spec.DayCount), spec.DayCount);
    }

    /// The first payment date strictly after <paramref name="after"/>: the payment day
    /// in the same month if it is still to come, otherwise the next month's.
    public static DateOnly NextPaymentDate(DateOnly after, int paymentDay)
    {
        // The DateOnly constructor throws if paymentDay does not exist in that month, for example
        // 30 in February.
        var candidate = new DateOnly(after.Year, after.Month, paymentDay);
        return candidate > after ? candidate : candidate.AddMonths(1);
    }

    /// <summary>
    /// A date already on the payment day is kept; any other date moves to the next payment date.
    /// </summary>
    public static DateOnly AlignToPaymentDate(DateOnly date, int paymentDay)
        => date.Day == paymentDay ? date : NextPaymentDate(date, paymentDay);

    private static LoanSchedule Empty(LoanSpec spec, List<string> notes) => new(
        spec, Array.Empty<LoanPeriod>(), 0m, 0m, 0m, 0m, 0m, 0m,
        spec.AnnualRatePercent, spec.TenureMonths, 0m,
        null, null, null, notes);
}
