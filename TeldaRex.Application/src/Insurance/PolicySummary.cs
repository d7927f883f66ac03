using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Read model for Insurance — one policy with its next date already resolved, so the caller can sort and
/// colour the list without re-implementing the date arithmetic.
/// </summary>
public sealed record PolicySummary(
    Guid Id,
    InsuranceCategory Category,
    string PlanName,
    string InsurerName,
    string PolicyNumber,
    string MemberName,
    decimal? SumAssured,
    decimal PremiumAmount,
    PremiumFrequency PremiumFrequency,
    DateOnly? NextPremiumDueDate,
    int GracePeriodDays,
    DateOnly? EndDate,
    DateOnly? MaturityDate,
    PolicyStatus Status,
    bool NeedsReview,
    int DocumentCount)
{
    public Guid? MemberId { get; init; }

    public decimal AnnualPremium => PremiumAmount * PremiumFrequency.PerYear();

    public bool IsActive => Status == PolicyStatus.Active;

    /// <summary>Days until the next premium is due (negative = that many days overdue). Null when there is no due date.</summary>
    public int? DaysToNextDue(DateOnly today) =>
        NextPremiumDueDate is { } d ? d.DayNumber - today.DayNumber : null;

    /// <summary>
    /// A null due date compares as not below zero, so a policy with no due date is never overdue.
    /// An inactive policy is never overdue either, and InGrace depends on this check before it
    /// unwraps the due date.
    /// </summary>
    public bool IsOverdue(DateOnly today) => IsActive && DaysToNextDue(today) is < 0;

    /// <summary>
    /// Overdue but the grace window still holds — premium paid late keeps the policy in force,
    /// so the UI says "grace", not "lapsed".
    /// </summary>
    public bool InGrace(DateOnly today) =>
        IsOverdue(today) && today.DayNumber <= NextPremiumDueDate!.Value.DayNumber + GracePeriodDays;

    /// <summary>
    /// The date and the word to put beside it on the shelf: which of the three dates is live for this
    /// policy *today* — the next premium call, or, for one that is renewable / has a maturity, whichever
    /// of <c>EndDate</c> / <c>MaturityDate</c> comes first. Null when the policy is not active or
    /// nothing applies any more.
    /// </summary>
    public (DateOnly On, string What)? NextEvent(DateOnly today)
    {
        if (!IsActive)
        {
            return null;
        }

        (DateOnly On, string What)? best = null;
        // Premium is considered first, then Renewal, then Maturity. Because the comparison below
        // is strict, this order decides which label wins when two dates fall on the same day.
        Consider(NextPremiumDueDate, "Premium");
        if (Category.IsRenewable())
        {
            Consider(EndDate, "Renewal");
        }

        if (Category.HasMaturity())
        {
            Consider(MaturityDate, "Maturity");
        }

        return best;

        // A date is still eligible up to GracePeriodDays after it has passed. For example, with a
        // 30-day grace, a premium due 20 days ago is shown, but one due 31 days ago is skipped.
        void Consider(DateOnly? d, string what)
        {
            // Dates further back than the grace period are skipped; the earliest remaining one wins.
            if (d is not { } when || when.DayNumber < today.DayNumber - GracePeriodDays)
            {
                return;
            }

            // On a tie the earlier-considered label is kept.
            if (best is null || when < best.Value.On)
            {
                best = (when, what);
            }
        }
    }
}

/// <summary>
/// What the cover is worth *now* — the life cover and the health cover are different totals because
/// they mean different things; an advisor adding one to the other is adding apples to temperature.
/// </summary>
public sealed record CoverTotals(decimal LifeCover, decimal HealthCover, decimal AnnualPremium, int ActivePolicies);
