namespace TeldaRex.Application.Analytics;

/// <summary>One day's expense total (INR).</summary>
public sealed record SpendingDay(DateOnly Date, decimal Total);

/// <summary>One month's cashflow (INR) — income and expense kept apart, never netted here.</summary>
public sealed record CashflowMonth(DateOnly Month, decimal Income, decimal Expense)
{
    /// <summary>The month's signed net — positive when income outruns spending.</summary>
    public decimal Net => Income - Expense;
}

/// <summary>One day's cashflow (INR) — income and expense kept apart, never netted here.</summary>
public sealed record DayCashflow(DateOnly Date, decimal Income, decimal Expense)
{
    /// <summary>The day's signed net — positive when income outruns spending.</summary>
    public decimal Net => Income - Expense;
}

/// <summary>One category's expense total (INR).</summary>
public sealed record CategorySpend(string Category, decimal Amount);

/// <summary>One calendar day and category's summed expense, for category-filtered bar widgets.</summary>
public sealed record DayCategorySpend(DateOnly Date, string Category, string IconKey, decimal Amount);
