/*
 * Works out what one prepayment would do to a household's loan. It compares total interest,
 * closure date and EMI with and without the prepayment. The returned function gets the database
 * from the service provider and picks the loan. It replays the loan's recorded events once to read
 * its current state, then twice to a 40-year horizon. If the EMI has not begun, it first adds
 * assumed disbursement and EMI-start events so there is a repayment phase to compare.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Assistant;

public sealed partial class AssistantTools
{
    /// <summary>What a static tool reads of the instance: the household, today, and dates read against today.</summary>
    private sealed record ToolContext(Guid Hh, DateOnly Today)
    {
        public DateOnly? Date(JsonElement a, string name) => AssistantDates.Parse(Str(a, name), Today);
    }

    private static Func<IServiceProvider, Task<string>> PrepaymentImpact(JsonElement args, ToolContext ctx) => async sp =>
    {
        ITeldaRexDbContext db = sp.GetRequiredService<ITeldaRexDbContext>();
        string? loanName = Str(args, "loan");
        List<Loan> loans = await db.Loans.AsNoTracking().Where(l => l.HouseholdId == ctx.Hh).ToListAsync();
        // If the name matches no loan, or no name is given, it falls back to the first loan the
        // query returned.
        Loan? loan = (loanName != null ? Pick(loans, l => l.Name, loanName) : null) ?? loans.FirstOrDefault();
        if (loan == null) return Out(new { error = "There is no loan." });
        decimal amount = Num(args, "amount") ?? 0m;
        if (amount <= 0m) return Out(new { error = "Give a prepayment amount above zero." });
        DateOnly date = ctx.Date(args, "date") ?? ctx.Today;
        // Any mode containing "emi" in any case, such as "reduce_emi", reduces the EMI; a missing
        // or other value reduces the tenure.
        PrepaymentMode mode = (Str(args, "mode") ?? "reduce_tenure").Contains("emi", StringComparison.OrdinalIgnoreCase)
            ? PrepaymentMode.ReduceEmi : PrepaymentMode.ReduceTenure;
        List<LoanEvent> events = (await db.LoanEvents.AsNoTracking().Where(e => e.LoanId == loan.Id)
                .ToListAsync()).Select(e => e.ToEvent()).ToList();
        LoanSpec spec = loan.ToSpec();
        DateOnly horizon = ctx.Today.AddYears(40);
        // A short replay, about thirteen months ahead, only to learn whether the EMI has started
        // and how much has been disbursed.
        LoanSchedule current = LoanReplay.Run(spec, events, ctx.Today.AddMonths(13));

        string? note = null;
        if (current.EmiStart == null || current.EmiStart > ctx.Today)
        {
            decimal undisbursed = spec.SanctionedAmount - current.TotalDisbursed;
            if (undisbursed > 0m) events.Add(LoanEvent.Disbursement(ctx.Today, undisbursed, LoanEventStatus.Planned));
            // The EMI is assumed to start on the first of next month: any day in March gives 1
            // April.
            DateOnly emiStart = new DateOnly(ctx.Today.Year, ctx.Today.Month, 1).AddMonths(1);
            events.Add(LoanEvent.EmiStart(emiStart));
            // A prepayment on or before the first of the month after EMI start moves to the 15th
            // of that month: EMI start 1 April gives 15 May.
            if (date <= emiStart.AddMonths(1)) date = emiStart.AddMonths(1).AddDays(14);
            note = $"The loan is still in Pre-EMI with {R(undisbursed)} not yet disbursed; the comparison assumes the rest is released now, " +
                  $"the EMI starts {emiStart:yyyy-MM-dd} and the prepayment is made after the first EMI.";
        }

        LoanSchedule without = LoanReplay.Run(spec, events, horizon);
        // Both runs use the same events except for the planned prepayment, so interestSaved
        // reflects only that prepayment.
        LoanSchedule with = LoanReplay.Run(spec, [.. events, LoanEvent.Prepayment(date, amount, mode) with { Status = LoanEventStatus.Planned }], horizon);
        return Out(new
        {
            loan = loan.Name,
            amount = R(amount),
            date,
            mode = mode == PrepaymentMode.ReduceEmi ? "reduce_emi" : "reduce_tenure",
            note,
            withoutPrepayment = new { totalInterest = R(without.TotalInterest), closureDate = without.ClosureDate, emi = R(without.CurrentEmi) },
            withPrepayment = new { totalInterest = R(with.TotalInterest), closureDate = with.ClosureDate, emi = R(with.CurrentEmi) },
            interestSaved = R(without.TotalInterest - with.TotalInterest)
        });
    };
}
