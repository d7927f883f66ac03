namespace TeldaRex.Application.Savings;

/// Picks one goal and suggests raising its planned monthly by a step, phrased
/// as time saved. At most one suggestion — the largest months saved — so the
/// person faces one clear decision.
public static class SavingsCoach
{
    /// <summary>
    /// Returns null when no goal gains a whole month, for example 5000 remaining at 4000 a month,
    /// where raising to 5000 still takes one month.
    /// </summary>
    public static CoachSuggestion? Suggest(IReadOnlyList<SavingsGoalDto> goals, DateOnly today)
    {
        CoachSuggestion? best = null;

        foreach (var g in goals)
        {
            // Skips finished goals and goals with nothing left, as they cannot finish sooner.
            if (g.IsComplete || g.Remaining <= 0) continue;
            if (g.PlannedMonthly is not > 0) continue;

            var current = g.PlannedMonthly.Value;
            // An increment of about 15% of the current monthly, rounded up to
            // whole thousands and never below 1000.
            var step = Math.Max(1000m, Math.Ceiling(current * 0.15m / 1000m) * 1000m);
            var raised = current + step;

            // Uses whole months, so 10000 remaining at 3000 is 4 months and at 4000 is 3, one
            // month sooner.
            var monthsNow = (int)Math.Ceiling(g.Remaining / current);
            var monthsRaised = (int)Math.Ceiling(g.Remaining / raised);
            var sooner = monthsNow - monthsRaised;

            // Largest real time saving, and on a tie the smaller suggested monthly.
            var wins = sooner > 0 && (best is null
                || sooner > best.MonthsSooner
                || (sooner == best.MonthsSooner
                    && g.Remaining > 0
                    && raised < best.SuggestedMonthly));

            // The first goal seen wins a full tie, because later goals must beat it strictly.
            if (wins)
                best = new CoachSuggestion(
                    g.Id,
                    g.Name,
                    current,
                    raised,
                    sooner,
                    today.AddMonths(monthsRaised));
        }

        return best;
    }
}
