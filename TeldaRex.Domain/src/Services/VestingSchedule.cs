using System;
using System.Collections.Generic;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

/// <summary>One vesting date and the share of the grant that falls due on it.</summary>
public sealed record VestTranche(DateOnly Date, decimal Units);

/// <summary>
/// Tranche dates and sizes from a grant. Pure: it stores nothing.
/// </summary>
public static class VestingSchedule
{
    public static IReadOnlyList<VestTranche> Generate(
        decimal totalUnits,
        DateOnly vestingStart,
        int totalMonths,
        int cliffMonths,
        VestFrequency frequency)
    {
        if (totalUnits <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalUnits), "A grant needs units.");

        if (totalMonths <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalMonths), "Vesting needs a length.");

        if (cliffMonths < 0 || cliffMonths > totalMonths)
            throw new ArgumentOutOfRangeException(nameof(cliffMonths), "The cliff falls inside the vesting period.");

        var step = (int)frequency;

        // The first milestone is the cliff (or one period when there is none),
        // then one per period, and always the end of the vesting term.
        var moments = new List<int>();
        // With a 12-month cliff and a quarterly step, milestones run 12, 15, 18 and so on; when
        // the cliff equals the total, the loop adds nothing.
        for (var m = cliffMonths > 0 ? cliffMonths : step; m < totalMonths; m += step)
            moments.Add(m);
        // Added even when the loop stepped past it, so the term end is always a milestone.
        moments.Add(totalMonths);

        // A whole-unit grant accrues in whole units; a fractional one is cut to
        // four places. The final milestone always takes the full grant, so the
        // tranches sum back to the total.
        var whole = totalUnits == decimal.Truncate(totalUnits);
        // Each tranche is the difference between cumulative amounts, so rounding never drifts: 100
        // units over 36 months at 12 gives floor(33.33) = 33.
        decimal Accrued(int months) =>
            months >= totalMonths ? totalUnits
            : whole ? decimal.Floor(totalUnits * months / totalMonths)
            : Math.Round(totalUnits * months / totalMonths, 4, MidpointRounding.ToZero);

        var tranches = new List<VestTranche>();
        decimal previous = 0;

        foreach (var months in moments)
        {
            var cumulative = Accrued(months);
            // Milestones whose rounded accrual has not grown produce no tranche, so small grants
            // can yield fewer tranches than milestones.
            if (cumulative > previous)
                tranches.Add(new VestTranche(vestingStart.AddMonths(months), cumulative - previous));
            previous = cumulative;
        }

        return tranches;
    }
}
