using System;

namespace TeldaRex.Application.Accounts;

/// <summary>One billed term of a credit card — its coverage window, the charges billed
/// within it and the payments credited to it.</summary>
public sealed record BillingCycle(DateOnly From, DateOnly To, decimal Charged, decimal Paid)
{
    /// <summary>What the holder still owes on this cycle (never negative).</summary>
    public decimal RemainingDue => Math.Max(0m, Charged - Paid);

    /// <summary>True once the cycle has no charges at all, or is paid in full.</summary>
    public bool IsSettled => Charged <= 0m || Paid >= Charged;

    /// <summary>The part of the payments that counts against this cycle's charges.</summary>
    public decimal PaidApplied => Math.Min(Paid, Charged);

    /// <summary>Fraction of the charges paid so far (0–1). A cycle without charges counts as fully paid.</summary>
    public double PaidProgress => Charged > 0m ? Math.Clamp((double)(Paid / Charged), 0d, 1d) : 1d;
}

/// <summary>Read-only view of one credit card for the detail screen. Values are already
/// expressed in the card's own <see cref="Currency"/> — no conversion happens here.</summary>
public sealed record CreditCardDetail(
    Guid AccountId,
    string Name,
    string MaskedNumber,
    string Currency,
    decimal? CreditLimit,
    decimal? InterestRateApr,
    decimal Outstanding,
    BillingCycle CurrentCycle,
    BillingCycle LastCycle,
    DateOnly? PaymentDueDate)
{
    /// <summary>Spendable room left on the card.</summary>
    public decimal? Available => CreditLimit is { } limit ? Math.Max(0m, limit - Outstanding) : null;

    /// <summary>Fraction of the limit in use (0–1, never above 1). Null without a limit.</summary>
    public double? Utilization =>
        CreditLimit is { } limit and > 0m ? Math.Clamp((double)(Outstanding / limit), 0d, 1d) : null;

    /// <summary>Days from today to the payment due date; negative once past due.</summary>
    public int? DaysUntilDue =>
        PaymentDueDate is { } due && LastCycle is { IsSettled: false }
            ? due.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber
            : null;

    /// <summary>
    /// Null whenever DaysUntilDue is null (no due date, or the last cycle is settled), so a card is
    /// only overdue while the last cycle still has something owed and today is past the due date.
    /// For example, a due date three days ago gives DaysUntilDue of -3 and counts as overdue, while
    /// a due date of today gives 0 and does not.
    /// </summary>
    public bool IsOverdue => DaysUntilDue is < 0;

    /// <summary>A rough minimum payment to surface — 5% of the last cycle's remaining due
    /// with a floor of 200.</summary>
    public decimal? EstimatedMinimumDue =>
        LastCycle is { IsSettled: false }
            ? Math.Max(200m, decimal.Round(LastCycle.RemainingDue * 0.05m, 0))
            : null;
}
