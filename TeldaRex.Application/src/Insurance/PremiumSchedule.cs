namespace TeldaRex.Application.Insurance;

using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

/// <summary>
/// Makes a policy's premium due dates enumerable rather than just a single next date.
/// </summary>
/// <remarks>
/// <para>
/// The client keeps no instalment history for a policy — only the next due date the
/// company printed. That is enough to <i>generate</i> a bill, once per period, from a
/// due date walked back and forwards at the policy's own interval.
/// </para>
/// </remarks>
public static class PremiumSchedule
{
    /// <summary>
    /// The spending category a premium falls under: life, health, vehicle or home
    /// insurance, and "Other insurance" for everything else.
    /// </summary>
    public static string BudgetCategory(InsuranceCategory category)
        => category switch
        {
            _ when category.IsLife() => "Life insurance",
            InsuranceCategory.Health or InsuranceCategory.PersonalAccident
                or InsuranceCategory.CriticalIllness
                    => "Health insurance",
            InsuranceCategory.Motor => "Vehicle insurance",
            InsuranceCategory.Home => "Home insurance",
            _ => "Other insurance",
        };

    /// <summary>
    /// Months between consecutive due dates, or <c>null</c> for a one-off premium that
    /// has no later bill to find.
    /// </summary>
    public static int? StepMonths(PremiumFrequency frequency) => frequency switch
    {
        PremiumFrequency.Monthly => 1,
        PremiumFrequency.Quarterly => 3,
        PremiumFrequency.HalfYearly => 6,
        PremiumFrequency.Yearly => 12,
        _ => null,
    };

    /// <summary>
    /// Whether a premium falls due on <paramref name="due"/>.
    /// </summary>
    /// <remarks>
    /// The paying term is exclusive: a 20-pay policy owes nothing on or after
    /// start.AddYears(20). EndDate, checked only for renewable cover, and MaturityDate
    /// are inclusive.
    /// </remarks>
    public static bool Owes(InsurancePolicy policy, DateOnly due)
    {
        // The paying term ends exclusively: a policy started 2020-04-01 with a 20-year term owes
        // on 2040-03-01 but not on 2040-04-01.
        if (policy.StartDate is { } start
            && policy.PremiumPayingTermYears is { } term
            && due >= start.AddYears(term))
        {
            return false;
        }

        // EndDate only caps renewable cover, and the due date equal to EndDate still owes.
        if (policy.Category.IsRenewable() && policy.EndDate is { } end && due > end)
        {
            return false;
        }

        if (policy.MaturityDate is { } maturity && due > maturity)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The premium due dates that fall inside <c>[from, to]</c>, oldest first.
    /// </summary>
    /// <remarks>
    /// Walks back from <see cref="InsurancePolicy.NextPremiumDueDate"/> towards
    /// <see cref="InsurancePolicy.StartDate"/> and then forward to the cap, so an annual
    /// premium paid in April 2023 still yields its April 2024 bill. The walk-back only
    /// happens when a start date is recorded and stops at it.
    ///
    /// A <i>past</i> premium date is deliberately included. The caller decides how much
    /// of that history to materialise.
    ///
    /// Only active policies with a positive premium contribute.
    /// </remarks>
    public static IEnumerable<DateOnly> DueDates(InsurancePolicy policy, DateOnly from, DateOnly to)
    {
        if (policy.Status != PolicyStatus.Active
            || policy.PremiumAmount <= 0m
            || policy.NextPremiumDueDate is not { } next)
        {
            yield break;
        }

        // A frequency with no step (a one-off premium) yields the next due date at most once, and
        // only when it lies in range and is still owed.
        if (StepMonths(policy.PremiumFrequency) is not { } step)
        {
            if (next >= from && next <= to && Owes(policy, next))
            {
                yield return next;
            }

            yield break;
        }

        // Bounded by the start date when one is recorded — without it the chain before
        // the first NextPremiumDueDate would be fabricated history.
        if (policy.StartDate is { } start)
        {
            var earlier = new List<DateOnly>();
            // Each step is taken from next rather than from the previous date, so a month-end day
            // is not worn down: 31 Jan minus 1 and minus 2 months gives 31 Dec and 30 Nov.
            for (int i = -1; ; i--)
            {
                var due = next.AddMonths(i * step);
                // Stops at the first date before from or before the start date. Dates after to are
                // skipped but the walk carries on, because going backwards they will come into
                // range.
                if (due < from || due < start)
                {
                    break;
                }

                if (due <= to)
                {
                    earlier.Add(due);
                }
            }

            // The list was collected newest first, so it is reversed to keep the output oldest
            // first.
            for (int i = earlier.Count - 1; i >= 0; i--)
            {
                yield return earlier[i];
            }
        }

        // Starting at i = 0 yields next itself, which the backward walk never produced, so no date
        // appears twice. Owes is only checked going forward, since past dates before next were
        // already billed.
        for (int i = 0; ; i++)
        {
            var due = next.AddMonths(i * step);
            // Owes only turns false as dates grow, so the first date not owed ends the chain.
            if (due > to || !Owes(policy, due))
            {
                break;
            }

            if (due >= from)
            {
                yield return due;
            }
        }
    }

    /// <summary>
    /// The first due date on or after <paramref name="today"/>, stepping <paramref name="start"/>
    /// forward by the policy's own interval — or the date itself for a one-off premium that is
    /// not yet past.
    /// </summary>
    /// <remarks>
    /// Bounded so a corrupt date can only produce a finite answer.
    /// </remarks>
    public static DateOnly? NextDueFrom(DateOnly start, PremiumFrequency frequency, DateOnly today)
    {
        if (StepMonths(frequency) is not { } step)
        {
            return start >= today ? start : null;
        }

        // At most 2,400 steps, about 200 years even for a monthly premium, so a start date far in
        // the past still returns null instead of looping without end.
        for (int i = 0; i < 200 * 12; i++)
        {
            var due = start.AddMonths(i * step);
            if (due >= today)
            {
                return due;
            }
        }

        return null;
    }
}
