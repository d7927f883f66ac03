using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>Where a budget cell's amount came from.</summary>
public enum BudgetCellSource
{
    /// <summary>
    /// None is the zero value and means the cell has no amount from any source.
    /// </summary>
    None,
    Standing,
    Exception,
    Schedule,
    Premium,
}

/// <summary>Whether a budget change applies to one month or to every month from it on.</summary>
public enum BudgetChangeScope
{
    /// <summary>
    /// FromThisMonth changes the standing amount for every later month, while ThisMonth records an
    /// exception for one month only.
    /// </summary>
    ThisMonth,
    FromThisMonth,
}

/// <summary>The month a budget year starts in.</summary>
public enum BudgetYearStart
{
    /// <summary>
    /// The explicit values are calendar month numbers, so a yearStart can be used directly as a
    /// month.
    /// </summary>
    January = 1,
    April = 4,
}

public interface IBudgetService
{
    Task<BudgetSummary> GetAsync(Guid householdId, BudgetPeriod period, DateOnly? anchor = null,
        CancellationToken ct = default, BudgetYearStart yearStart = BudgetYearStart.January);

    Task<IReadOnlyList<BudgetPeriodResult>> GetPreviousPeriodsAsync(Guid householdId, BudgetPeriod period,
        DateOnly? anchor = null, int count = 6, CancellationToken ct = default,
        BudgetYearStart yearStart = BudgetYearStart.January);

    Task<BudgetPlanYear> GetYearAsync(Guid householdId, DateOnly anchor, BudgetYearStart yearStart,
        CancellationToken ct = default);

    /// <summary>
    /// With FromThisMonth, any later per-month exceptions are kept unless replaceLaterExceptions is
    /// true.
    /// </summary>
    Task SetAmountAsync(Guid householdId, Guid categoryId, DateOnly month, decimal amount,
        BudgetChangeScope scope, bool replaceLaterExceptions = false, CancellationToken ct = default);

    Task ClearExceptionAsync(Guid householdId, Guid categoryId, DateOnly month, CancellationToken ct = default);

    /// <summary>
    /// This lists the later months whose exceptions a FromThisMonth change would leave in place, so
    /// the owner can be asked first.
    /// </summary>
    Task<IReadOnlyList<DateOnly>> LaterExceptionsAsync(Guid householdId, Guid categoryId, DateOnly month,
        CancellationToken ct = default);
}
