using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// Read-only tool surface the assistant can call. Every method is tenant-scoped (always filters on
/// the authenticated household) and resolves the analytics service per call through the supplied
/// <see cref="IServiceProvider"/> so scoped services are honored.
/// </summary>
public sealed partial class AssistantTools
{
    /// <summary>
    /// Get income, expense, and net for the last N months (default 6, clamped to 1..24).
    /// Returns { months:[{month, status, income_inr, expense_inr, net_inr}], total_income_inr, total_expense_inr }.
    /// </summary>
    public Func<IServiceProvider, Task<string>> GetCashflow(JsonElement a) => async sp =>
    {
        // The cast truncates, so 3.7 becomes 3. A missing value falls back to 6 before clamping.
        var n = (int)(Num(a, "months") ?? 6);
        n = Math.Clamp(n, 1, 24);
        var svc = sp.GetRequiredService<SpendingAnalyzer>();
        var months = await svc.GetCashflowAsync(Hh, n, today: Today);
        // The previous month is found by adding one month and comparing with Today, so December
        // 2024 is labelled last month when Today is in January 2025.
        return Out(new
        {
            months = months.Select(m => new
            {
                month = m.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                status = m.Month.Year == Today.Year && m.Month.Month == Today.Month ? "this month, to date"
                       : m.Month.AddMonths(1).Year == Today.Year && m.Month.AddMonths(1).Month == Today.Month ? "last month"
                       : null,
                income_inr = R(m.Income), expense_inr = R(m.Expense), net_inr = R(m.Net),
            }),
            total_income_inr = R(months.Sum(m => m.Income)),
            total_expense_inr = R(months.Sum(m => m.Expense)),
        });
    };

    /// <summary>
    /// Bills/subscriptions snapshot: active scheduled bills due within N days (default 30), with
    /// description, due date, amount, account, frequency and whether overdue; up to 15 later bills
    /// within a year (earliest per description); and the bills paid this period.
    /// </summary>
    public Func<IServiceProvider, Task<string>> GetBills(JsonElement a) => async sp =>
    {
        // Not clamped. A negative value moves the cutoff into the past, leaving only bills overdue
        // by more than that many days.
        var days = (int)(Num(a, "days_ahead") ?? 30);
        var svc = sp.GetRequiredService<IScheduledTransactionService>();
        var all = await svc.ListAsync(Hh);
        // No lower bound on due date, so overdue active bills stay in the list, marked by the
        // overdue flag, alongside bills due up to Today plus days.
        var upcoming = all
            .Where(b => b.Status == ScheduledTransactionStatus.Pending && b.DueDate <= Today.AddDays(days))
            .OrderBy(b => b.DueDate)
            .Select(b => new
            {
                description = b.Description,
                due_date = b.DueDate,
                amount_inr = R(Math.Abs(b.Amount)),
                account = b.AccountName,
                frequency = b.Frequency.ToString(),
                overdue = b.DueDate < Today,
            })
            .ToList();
        var summary = await svc.GetBillsAsync(Hh, Today);
        // Takes only bills past the upcoming window, so no bill appears in both lists. Keeps the
        // earliest due bill per description, then the 15 soonest of those.
        var later = all
            .Where(b => b.Status == ScheduledTransactionStatus.Pending && b.DueDate > Today.AddDays(days) && b.DueDate <= Today.AddYears(1))
            .GroupBy(b => b.Description)
            .Select(g => g.OrderBy(b => b.DueDate).First())
            .OrderBy(b => b.DueDate)
            .Select(b => new
            {
                description = b.Description,
                due_date = b.DueDate,
                amount_inr = R(Math.Abs(b.Amount)),
                frequency = b.Frequency.ToString(),
            })
            .Take(15)
            .ToList();
        // total_due_inr sums the already rounded amounts, so it can differ slightly from rounding
        // the raw sum.
        return Out(new
        {
            as_of = Today,
            days_ahead = days,
            bills = upcoming,
            total_due_inr = upcoming.Sum(u => u.amount_inr),
            later_bills = later,
            paid_this_period = summary.Paid.Select(b => new { description = b.Description, due_date = b.DueDate, amount_inr = R(Math.Abs(b.Amount)) }),
        });
    };
}
