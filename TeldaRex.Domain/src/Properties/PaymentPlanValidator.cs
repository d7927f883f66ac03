/*
 * Checks a payment plan's milestone rows and gathers the problems it finds as issues, rather than
 * stopping at the first one. Rows are walked in Order sequence for per-row checks (names, repeated
 * stages or names, missing or out-of-range values, dates running backward), then the totals are
 * reconciled: percentages against 100, amounts against the agreement value, or a mix converted
 * through the agreement value. AmountOf and GstOn turn a stage into money, rounded to two places
 * with midpoints away from zero.
 */
namespace TeldaRex.Domain.Properties;

public static class PaymentPlanValidator
{
    /// <summary>
    /// Percentage totals pass within 0.05 of 100, so 99.96 passes but 99.94 is flagged.
    /// </summary>
    public const decimal PercentTolerance = 0.05M;
    /// <summary>
    /// Amount totals may differ from the agreement value by at most one unit either way.
    /// </summary>
    public const decimal AmountTolerance = 1M;

    public static IReadOnlyList<PlanIssue> Validate(IReadOnlyList<PlanRow> rows, decimal? agreementValue)
    {
        var issues = new List<PlanIssue>();

        if (rows.Count == 0)
        {
            // Returning here means an empty plan gets only this issue and no total checks.
            issues.Add(new("empty", "The plan has no milestones.", null));
            return issues;
        }

        var seenOrders = new HashSet<int>();
        // Names are trimmed before being added, so "Slab 1" and "slab 1 " count as the same name.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows without a date leave this unchanged, so each dated row is compared with the nearest
        // earlier dated row.
        DateOnly? prevDate = null;

        foreach (var r in rows.OrderBy(r => r.Order))
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                issues.Add(new("name", $"Milestone {r.Order} has no name.", r.Order));

            if (!seenOrders.Add(r.Order))
                issues.Add(new("order", $"Stage {r.Order} appears twice.", r.Order));

            if (!string.IsNullOrWhiteSpace(r.Name) && !seenNames.Add(r.Name.Trim()))
                issues.Add(new("duplicate", $"\"{r.Name.Trim()}\" appears twice.", r.Order));

            if (r.Percent is null && r.Amount is null)
                issues.Add(new("value", $"\"{r.Name}\" has neither a percentage nor an amount.", r.Order));
            if (r.Percent is < 0 || r.Amount is < 0)
                issues.Add(new("negative", $"\"{r.Name}\" is negative.", r.Order));
            if (r.Percent is > 100)
                issues.Add(new("percent", $"\"{r.Name}\" is over 100%.", r.Order));

            if (r.ExpectedDate is { } d)
            {
                if (prevDate is { } p && d < p)
                    issues.Add(new("dates", $"\"{r.Name}\" is expected before the stage ahead of it.", r.Order, IsError: false));
                prevDate = d;
            }
        }

        // A row with both values makes both flags true and skips the mixed branch; a row with
        // neither makes both false and sends the plan to the mixed branch.
        var allPercent = rows.All(r => r.Percent is not null);
        var allAmount = rows.All(r => r.Amount is not null);

        if (allPercent)
        {
            var sum = rows.Sum(r => r.Percent!.Value);
            if (Math.Abs(sum - 100M) > PercentTolerance)
                issues.Add(new("percent-sum", $"The percentages add up to {sum:0.##}%, not 100%.", null));
        }

        if (allAmount && agreementValue is { } agreed && agreed > 0)
        {
            var sum = rows.Sum(r => r.Amount!.Value);
            if (Math.Abs(sum - agreed) > AmountTolerance)
                issues.Add(new("amount-sum", $"The amounts add up to {sum:#,0.##}, not the agreement value {agreed:#,0.##}.", null));
        }

        if (!allPercent && !allAmount)
        {
            // Mixed: ok if it reconciles against the agreement value, otherwise flag
            if (agreementValue is { } mixedAgreed && mixedAgreed > 0)
            {
                // With an agreement value of 1,000,000, rows of 10% and 900,000 give 100,000 +
                // 900,000 = 1,000,000 and pass; a row with neither value counts as zero.
                var sum = rows.Sum(r => r.Amount ?? ((r.Percent ?? 0M) * mixedAgreed / 100M));
                if (Math.Abs(sum - mixedAgreed) > AmountTolerance)
                    issues.Add(new("mixed-sum", $"Percentages and amounts together come to {sum:#,0.##}, not the agreement value {mixedAgreed:#,0.##}.", null));
            }
            else
            {
                issues.Add(new("mixed", "Some stages are percentages and some are amounts; without an agreement value they cannot be checked.", null, IsError: false));
            }
        }

        return issues;
    }

    /// <summary>Concrete amount of a stage: its amount, or its percentage of the agreement value.</summary>
    public static decimal AmountOf(PlanRow row, decimal agreementValue) =>
        row.Amount ?? Math.Round((row.Percent ?? 0M) * agreementValue / 100M, 2, MidpointRounding.AwayFromZero);

    /// <summary>GST on a base amount at the given rate, rounded to two places.</summary>
    public static decimal GstOn(decimal baseAmount, decimal gstPercent) =>
        Math.Round(baseAmount * gstPercent / 100M, 2, MidpointRounding.AwayFromZero);
}
