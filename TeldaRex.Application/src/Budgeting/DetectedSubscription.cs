using TeldaRex.Domain;

namespace TeldaRex.Application.Budgeting;

/// <summary>A single expense charge taken from a transaction.</summary>
public sealed record SubscriptionCharge(string MerchantKey, DateOnly Date, decimal Amount, string? CategoryName = null, string? ParentCategoryName = null, string? IconKey = null, string? AccountName = null);

/// <summary>A detected subscription: its cadence, latest charge, coverage, and whether it is still active.</summary>
public sealed record DetectedSubscription(string MerchantKey, string Name, string? CategoryName, string? IconKey, string? AccountName, BillingCycle Cycle, decimal Amount, DateOnly LastCharged, DateOnly NextDue, int Charges, decimal PaidThisMonth, bool IsActive)
{
    /// <summary>Whether the user has hidden this one off to the side.</summary>
    public bool IsHidden { get; init; }

    /// <summary>Whether the user has renamed it (a user-set name, where the charge descriptor otherwise decides).</summary>
    public bool IsRenamed { get; init; }

    /// <summary>The annual cost on the detected cadence.</summary>
    public decimal AnnualCost => Amount * (decimal)SubscriptionDetector.PerYear(Cycle);

    /// <summary>Whether an active one's next expected charge has come and gone unpaid.</summary>
    public bool IsOverdue(DateOnly today) => IsActive && NextDue < today;

    /// <summary>What the expected charges add up to through <paramref name="last"/> (inclusive), starting from the next one due. Nothing for an inactive one.</summary>
    public decimal DueBy(DateOnly last)
    {
        // An inactive subscription expects no further charges, so it contributes nothing however
        // far off last is.
        if (!IsActive)
        {
            return 0m;
        }

        // Sums in decimal, so repeated additions of Amount stay exact.
        var total = 0m;
        // Counts one Amount per expected charge date from NextDue through last, both ends
        // included. Adds nothing when NextDue is already after last. The loop can only finish if
        // SubscriptionDetector.Next moves the date forward.
        for (var date = NextDue; date <= last; date = SubscriptionDetector.Next(date, Cycle))
        {
            total += Amount;
        }

        return total;
    }
}
