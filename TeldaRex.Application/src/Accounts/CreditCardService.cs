/*
 * Loads one credit-card account scoped to a household, pulls all its posted transactions into
 * memory, and derives billing-cycle figures from them with small date helpers. GetAsync fixes the
 * open cycle from today, steps back one cycle for the last statement, and sums negative amounts as
 * charges and positive amounts as payments within each inclusive date range. Every boundary goes
 * through Clamp, so a statement or due day beyond a month's length falls on that month's last day.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Rolls a credit-card account's transaction history into billing cycles that start on the
/// statement day. It reports the open cycle, the last closed cycle with the payments made
/// since it closed, and that statement's due date.
/// </summary>
public sealed class CreditCardService : ICreditCardService
{
    private readonly ITeldaRexDbContext _db;

    public CreditCardService(ITeldaRexDbContext db) => _db = db;

    public async Task<CreditCardDetail?> GetAsync(
        Guid householdId, Guid accountId, CancellationToken ct = default)
    {
        // The household and type filters make an account from another household, or a non-card
        // account, return null just like a missing one.
        var account = await _db.Accounts
            .Where(a => a.Id == accountId
                && a.HouseholdId == householdId
                && a.Type == AccountType.CreditCard)
            .Select(a => new
            {
                a.Id, a.Name, a.MaskedNumber, a.Currency, a.CreditLimit,
                a.InterestRateApr, a.StatementDayOfMonth, a.PaymentDueDayOfMonth,
            })
            .FirstOrDefaultAsync(ct);

        if (account is null)
        {
            return null;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var openStart = CycleStart(today, account.StatementDayOfMonth);
        // Cycles run inclusively from a start to the day before the next start; with statement day
        // 15 and today the 20th, the open cycle runs from the 15th to the 14th of next month.
        var openEnd = NextCycleStart(openStart, account.StatementDayOfMonth).AddDays(-1);
        var previousStart = PreviousCycleStart(openStart, account.StatementDayOfMonth);
        var previousEnd = openStart.AddDays(-1);

        var rows = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.AccountId == accountId)
            .Select(t => new { t.PostedDate, t.Amount })
            .ToListAsync(ct);

        // The negated sum of every transaction ever posted, floored at zero: charges of -300 and
        // payments of 500 net to +200 and report 0 owed.
        var outstanding = Math.Max(0m, -rows.Sum(r => r.Amount));

        // Charges are stored as negative amounts, so negating the sum gives a positive total.
        decimal Charges(DateOnly from, DateOnly to) =>
            -rows.Where(r => r.PostedDate >= from && r.PostedDate <= to && r.Amount < 0).Sum(r => r.Amount);
        decimal Payments(DateOnly from, DateOnly to) =>
            rows.Where(r => r.PostedDate >= from && r.PostedDate <= to && r.Amount > 0).Sum(r => r.Amount);

        var current = new BillingCycle(openStart, openEnd, Charges(openStart, openEnd), Payments(openStart, openEnd));

        var charges = Charges(previousStart, previousEnd);
        var payments = Payments(previousStart, previousEnd);
        // The closed cycle appears only if it had activity. Its reported payments are those made
        // from the open cycle's start through today, not those inside it.
        var previous = charges > 0m || payments > 0m
            ? new BillingCycle(previousStart, previousEnd, charges, Payments(openStart, today))
            : null;

        DateOnly? previousDue = previous is not null && account.PaymentDueDayOfMonth is int dueDay
            ? DueDate(previousEnd, dueDay)
            : null;

        return new CreditCardDetail(
            account.Id, account.Name, account.MaskedNumber, account.Currency,
            account.CreditLimit, account.InterestRateApr, outstanding,
            current, previous, previousDue);
    }

    /// <summary>
    /// Start of the billing cycle containing <paramref name="on"/>. With no statement
    /// day the cycle is the calendar month.
    /// </summary>
    private static DateOnly CycleStart(DateOnly on, int? statementDay)
    {
        if (statementDay is not int day)
        {
            return new DateOnly(on.Year, on.Month, 1);
        }
        var thisMonth = Clamp(on.Year, on.Month, day);
        // On the statement day itself the new cycle has already begun.
        if (on >= thisMonth)
        {
            return thisMonth;
        }
        var lastMonth = on.AddMonths(-1);
        return Clamp(lastMonth.Year, lastMonth.Month, day);
    }

    private static DateOnly NextCycleStart(DateOnly cycleStart, int? statementDay)
    {
        // Re-clamping with the original statement day restores long months: a start on the 28th of
        // a 28-day February with day 31 gives the 31st of March, not the 28th.
        var next = cycleStart.AddMonths(1);
        return statementDay is int day
            ? Clamp(next.Year, next.Month, day)
            : new DateOnly(next.Year, next.Month, 1);
    }

    private static DateOnly PreviousCycleStart(DateOnly cycleStart, int? statementDay)
    {
        var previous = cycleStart.AddMonths(-1);
        return statementDay is int day
            ? Clamp(previous.Year, previous.Month, day)
            : new DateOnly(previous.Year, previous.Month, 1);
    }

    private static DateOnly? DueDate(DateOnly cycleEnd, int? dueDay)
    {
        if (dueDay is not int day)
        {
            return null;
        }
        var sameMonth = Clamp(cycleEnd.Year, cycleEnd.Month, day);
        // A due day later in the closing month falls in that month; otherwise it falls in the
        // next. A cycle ending on the 14th with due day 25 is due on the 25th, and with due day 5
        // on the 5th of the following month.
        if (sameMonth > cycleEnd)
        {
            return sameMonth;
        }
        var nextMonth = cycleEnd.AddMonths(1);
        return Clamp(nextMonth.Year, nextMonth.Month, day);
    }

    /// <summary>
    /// Days below 1 become 1 and days past the month's end become its last day.
    /// </summary>
    private static DateOnly Clamp(int year, int month, int day) =>
        new(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)));
}
