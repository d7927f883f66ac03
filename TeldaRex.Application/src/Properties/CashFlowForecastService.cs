/*
 * Builds a household's month-by-month outflow forecast from four sources: open builder demands,
 * planned milestones with no demand yet, planned loan instalments from the loan service, and
 * pending recurring property bills. Each item is dated through Land, so anything overdue falls on
 * today. Items are then bucketed into calendar months starting with the current one. A month is
 * flagged as a spike when its total beats SpikeFactor times the median of the recurring totals and
 * it holds a demand or an expected stage.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Loans;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Properties;

public sealed class CashFlowForecastService : ICashFlowForecastService
{
    private readonly ITeldaRexDbContext _db;
    private readonly ILoanService _loans;
    public CashFlowForecastService(ITeldaRexDbContext db, ILoanService loans) { _db = db; _loans = loans; }

    /// <summary>A month totalling above this multiple of the typical month is an irregular spike.</summary>
    public const decimal SpikeFactor = 1.5m;

    /// <summary>
    /// months must be at least 1, since with no months the typical list is empty and the median
    /// lookup throws.
    /// </summary>
    public async Task<IReadOnlyList<ForecastMonth>> MonthsAsync(Guid householdId, DateOnly today, int months = 12, CancellationToken ct = default)
    {
        var first = new DateOnly(today.Year, today.Month, 1);
        // end is the last day of the final month, so 12 months from any day in March runs to the
        // end of the next February.
        var end = first.AddMonths(months).AddDays(-1);
        var items = new List<ForecastItem>();

        // 1. Known payments — demands, known because the builder already raised them.
        items.AddRange((await _db.BuilderDemands
            .Include(d => d.Milestone).Include(d => d.Property)
            .Where(d => d.HouseholdId == householdId && (d.Status == DemandStatus.Open || d.Status == DemandStatus.PartlyPaid))
            .Select(d => new
            {
                d.PropertyId,
                PropertyName = d.Property.Name,
                d.DueDate,
                Name = d.Milestone != null ? d.Milestone.Name : d.Reference,
                Owed = d.BaseAmount + d.GstAmount + d.LatePaymentInterest - d.Funding.Sum(f => f.Amount),
            })
            .ToListAsync(ct))
            .Where(d => d.Owed > 0m && d.DueDate <= end)
            .Select(d => new ForecastItem(Land(d.DueDate, today), ForecastKind.Demand, (d.Name ?? "Demand") + " · " + d.PropertyName, d.Owed, d.PropertyId, null, false)));

        // 2. Expected mileposts — the planned calls that have not been raised as demands yet.
        var plans = await _db.PaymentPlans.Include(p => p.Milestones).Include(p => p.Property)
            .Where(p => p.HouseholdId == householdId).ToListAsync(ct);
        // Milestones with any demand that is not cancelled, including fully paid ones, are left
        // out of step 2. Step 1 already covers them, or they need nothing more.
        var demanded = (await _db.BuilderDemands
            .Where(d => d.HouseholdId == householdId && d.Status != DemandStatus.Cancelled && d.MilestoneId != null)
            .Select(d => d.MilestoneId!.Value)
            .ToListAsync(ct)).ToHashSet();
        foreach (var p in plans.Where(p => p.Property is not null))
            foreach (var m in p.Milestones.Where(m => m.Status != MilestoneStatus.Paid && !demanded.Contains(m.Id) && m.ExpectedDate is not null && m.ExpectedDate <= end))
            {
                // The pre-GST amount comes from the plan validator against the property's
                // agreement value, and GST is added only for milestones marked as applicable.
                var pre = PaymentPlanValidator.AmountOf(new PlanRow(m.Order, m.Name, m.Percent, m.Amount, m.GstApplicable, m.ExpectedDate), p.Property!.AgreementValue);
                var gross = pre + (m.GstApplicable ? PaymentPlanValidator.GstOn(pre, p.GstPercent) : 0m);
                if (gross <= 0m) continue;
                items.Add(new ForecastItem(Land(m.ExpectedDate!.Value, today), ForecastKind.ExpectedStage, $"{m.Name} · {p.Property!.Name}", gross, p.PropertyId, null, true));
            }

        // 3. Loan instalments — the EMI and any Pre-EMI interest, on the month the cycle covers.
        foreach (var id in await _db.Loans.Where(l => l.HouseholdId == householdId && l.Status != LoanStatus.Closed && l.Status != LoanStatus.Foreclosed).OrderBy(l => l.Id).Select(l => l.Id).ToListAsync(ct))
        {
            // A loan the service cannot return for this household is skipped rather than failing
            // the whole forecast.
            var detail = await _loans.GetAsync(householdId, id, today, ct);
            if (detail is null)
                continue;
            // Periods ending before the current month are dropped, but a planned period ending
            // earlier this month still lands on today.
            items.AddRange(detail.Schedule.Periods.Where(p => p.Status == LoanEventStatus.Planned && p.Payment > 0m && p.To >= first && p.To <= end)
                .Select(p => new ForecastItem(Land(p.To, today), ForecastKind.Instalment, (p.Phase == RepaymentPhase.PreEmi ? "Pre-EMI" : "EMI") + " · " + detail.Summary.Name, p.Payment, detail.Summary.PropertyId, id, false)));
        }

        // 4. Property outflows — active recurring bills tied to a property but not to a loan.
        foreach (var s in await _db.ScheduledTransactions.Where(s => s.HouseholdId == householdId && s.PropertyId != null && s.LoanId == null && s.Status == ScheduledTransactionStatus.Pending).ToListAsync(ct))
        {
            var d = s.DueDate;
            // The 400-step cap bounds the loop, and weekly schedules use well under that across a
            // typical window.
            for (var i = 0; d <= end && i < 400; i++)
            {
                // Amounts are stored as positive outflows whatever their sign on the schedule.
                items.Add(new ForecastItem(Land(d, today), ForecastKind.PropertyBill, s.Description, Math.Abs(s.Amount), s.PropertyId, null, false));
                if (s.Frequency == ScheduleFrequency.OneOff) break;
                d = Next(s.Frequency, d);
            }
        }

        var grouped = Enumerable.Range(0, months).Select(i => first.AddMonths(i))
            .Select(m => (Month: m, Items: (IReadOnlyList<ForecastItem>)items.Where(x => x.Date.Year == m.Year && x.Date.Month == m.Month).OrderBy(x => x.Date).ToList()))
            .ToList();
        // These are the per-month totals of recurring kinds only, sorted to find a median. For 12
        // months, index 6 is taken, the upper middle.
        var typical = grouped.Select(m => m.Items.Where(i => i.Kind is ForecastKind.Instalment or ForecastKind.PropertyBill).Sum(i => i.Amount)).OrderBy(t => t).ToList();
        var mid = typical[typical.Count / 2];
        return grouped.Select(m =>
        {
            var total = m.Items.Sum(i => i.Amount);
            // If the median is 50,000, a month needs over 75,000 and at least one demand or
            // expected stage to count as a spike. Months with only recurring payments are never
            // flagged.
            return new ForecastMonth(m.Month, m.Items, total > 0m && total > mid * SpikeFactor && m.Items.Any(i => i.Kind is ForecastKind.Demand or ForecastKind.ExpectedStage));
        }).ToList();
    }

    // The forecast reads forward from today, so an overdue payment lands on today rather than on a
    // past month that has already closed.
    private DateOnly Land(DateOnly d, DateOnly today) => d < today ? today : d;

    /// <summary>
    /// Steps a recurring date forward by its frequency, clamping month-end days through
    /// DateOnly.AddMonths.
    /// </summary>
    private static DateOnly Next(ScheduleFrequency f, DateOnly d) => f switch
    {
        ScheduleFrequency.Weekly => d.AddDays(7),
        ScheduleFrequency.Monthly => d.AddMonths(1),
        ScheduleFrequency.Quarterly => d.AddMonths(3),
        ScheduleFrequency.HalfYearly => d.AddMonths(6),
        ScheduleFrequency.Yearly => d.AddYears(1),
        _ => d.AddYears(100), // Once is handled by its caller; this only guards the loop.
    };
}
