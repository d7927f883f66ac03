/*
 * Checks how dated budget entries resolve to a month's figure. A standing amount carries forward
 * until a later standing replaces it, and a zero standing ends the budget. An exception overrides
 * a single month, even when it is zero. The tests also check the standing-only figure used for
 * predictions, how a budget year is laid out from its start month, and which scheduled
 * transactions count as committed spending by a period end.
 */
using TeldaRex.Application.Budgeting;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.Application;

public class BudgetResolverTests
{
    /// <summary>
    /// Every entry and query date here is the first of a month, so a test only moves off the first
    /// on purpose, as the mid-month lookup does.
    /// </summary>
    private static DateOnly M(int year, int month) => new(year, month, 1);
    /// <summary>
    /// Standing and Exception entries share one year, so within a test only the month and the
    /// amount vary.
    /// </summary>
    private static BudgetEntry Standing(int month, decimal amount) => new(M(2026, month), BudgetAmountKind.Standing, amount);
    private static BudgetEntry Exception(int month, decimal amount) => new(M(2026, month), BudgetAmountKind.Exception, amount);

    [Fact]
    public void A_standing_amount_carries_forward_from_its_month_and_not_before()
    {
        BudgetEntry[] entries = [Standing(1, 500m)];

        Assert.Equal((500m, BudgetCellSource.Standing), BudgetResolver.Resolve(entries, M(2026, 9)));
        // A query before the first standing gives (0, None): an amount carries forward but never
        // backward.
        Assert.Equal((0m, BudgetCellSource.None), BudgetResolver.Resolve(entries, M(2025, 12)));
    }

    [Fact]
    public void A_later_standing_takes_over_from_its_own_month_whatever_the_order_given()
    {
        // The entries are given latest first, so Resolve must find the newest applicable standing
        // by month, not by list position.
        BudgetEntry[] entries = [Standing(4, 800m), Standing(1, 500m)];

        Assert.Equal(500m, BudgetResolver.Resolve(entries, M(2026, 3)).Amount);
        Assert.Equal(800m, BudgetResolver.Resolve(entries, M(2026, 4)).Amount);
    }

    [Fact]
    public void A_standing_of_zero_ends_the_budget()
    {
        // A zero standing reports source None rather than Standing, so from its month on the cell
        // reads as having no budget at all.
        Assert.Equal((0m, BudgetCellSource.None), BudgetResolver.Resolve([Standing(1, 500m), Standing(4, 0m)], M(2026, 6)));
    }

    [Fact]
    public void An_exception_of_zero_holds_for_its_month_only()
    {
        BudgetEntry[] entries = [Standing(1, 500m), Exception(3, 0m)];

        // Unlike a zero standing, a zero exception keeps the Exception source, and the next month
        // falls back to the earlier standing of 500.
        Assert.Equal((0m, BudgetCellSource.Exception), BudgetResolver.Resolve(entries, M(2026, 3)));
        Assert.Equal((500m, BudgetCellSource.Standing), BudgetResolver.Resolve(entries, M(2026, 4)));
    }

    [Fact]
    public void Any_day_of_the_month_finds_the_month_cell()
    {
        // Day 17 of month 3 still finds that month's exception of 900.
        Assert.Equal((900m, BudgetCellSource.Exception),
            BudgetResolver.Resolve([Standing(1, 500m), Exception(3, 900m)], new DateOnly(2026, 3, 17)));
    }

    [Fact]
    public void The_prediction_figure_ignores_exceptions()
    {
        // StandingFor gives 500 in month 3 although the exception there is 900.
        Assert.Equal(500m, BudgetResolver.StandingFor([Standing(1, 500m), Exception(3, 900m)], M(2026, 3)));
    }

    [Fact]
    public void A_financial_year_runs_April_to_March_and_a_calendar_year_January_to_December()
    {
        // With an April start, a February date belongs to the year that began the previous April,
        // so the list runs from that April through March.
        var fy = BudgetResolver.YearOf(new DateOnly(2026, 2, 14), BudgetYearStart.April);
        Assert.Equal(12, fy.Count);
        Assert.Equal(M(2025, 4), fy[0]);
        Assert.Equal(M(2026, 3), fy[^1]);
        // The first of April already opens the next financial year.
        Assert.Equal(M(2026, 4), BudgetResolver.YearOf(new DateOnly(2026, 4, 1), BudgetYearStart.April)[0]);

        var cy = BudgetResolver.YearOf(new DateOnly(2026, 2, 14), BudgetYearStart.January);
        Assert.Equal(M(2026, 1), cy[0]);
        Assert.Equal(M(2026, 12), cy[^1]);
    }

    [Fact]
    public void Only_schedules_due_by_the_period_end_are_committed_against_their_category()
    {
        var rent = Guid.NewGuid();
        ScheduledTransactionDto Due(DateOnly date, decimal amount, Guid? category) => new(Guid.NewGuid(), date,
            Guid.NewGuid(), "Savings", amount, "Rent", category, null, null, ScheduleFrequency.Monthly,
            ScheduledTransactionStatus.Pending, null, null);

        var committed = BudgetAdvice.Committed([Due(new(2026, 12, 5), -20_000m, rent), Due(new(2027, 1, 5), -20_000m, rent),
            Due(new(2026, 12, 5), -500m, null)], new DateOnly(2026, 12, 31));

        // Only the rent due inside the period counts, and the -20,000 outflow is reported as a
        // positive 20,000. Counting the rent due after the period end as well would give 40,000.
        Assert.Equal(20_000m, Assert.Single(committed, c => c.Key == rent).Value);
    }
}
