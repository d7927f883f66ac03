/*
 * Drives SubscriptionDetector.Detect with hand-built card charges, and SubscriptionOverview with
 * what it returns. The cases cover finding a monthly beat and its fields, the three-charge
 * minimum, a skipped month, same-day charges, how far an amount may vary, the active window after
 * the next due date, what is still owed this month, and leaving out charges by their category's
 * parent group.
 */
using TeldaRex.Application.Budgeting;

namespace TeldaRex.Tests.Application;

public class SubscriptionDetectorTests
{
    /// <summary>
    /// Every charge falls in 2026, so a test gives only the month and day; category and parent stay
    /// null unless a case needs them.
    /// </summary>
    private static SubscriptionCharge C(string merchant, int month, int day, decimal amount,
        string? category = null, string? parent = null) =>
        new(merchant, new DateOnly(2026, month, day), amount, category, parent);

    [Fact]
    public void A_monthly_charge_is_found_and_a_one_off_is_not()
    {
        // Netflix shows three times a month apart, while the single IKEA charge never repeats and
        // so yields nothing.
        var found = SubscriptionDetector.Detect(
        [
            C("NETFLIX COM", 1, 5, 649m), C("IKEA BLR", 2, 10, 5_000m), C("NETFLIX COM", 2, 5, 649m), C("NETFLIX COM", 3, 5, 649m),
        ], today: new DateOnly(2026, 3, 20));

        var s = Assert.Single(found);
        Assert.Equal("NETFLIX COM", s.MerchantKey);
        // The display name is the merchant key in title case, while MerchantKey keeps the raw
        // text.
        Assert.Equal("Netflix Com", s.Name);
        Assert.Equal(BillingCycle.Monthly, s.Cycle);
        Assert.Equal(649m, s.Amount);
        Assert.Equal(new DateOnly(2026, 3, 5), s.LastCharged);
        // The next due date is one month after the last charge: 5 March plus a month is 5 April.
        Assert.Equal(new DateOnly(2026, 4, 5), s.NextDue);
        Assert.Equal(3, s.Charges);
        // Only the 5 March charge falls in the month of today (20 March), so 649 is paid this
        // month.
        Assert.Equal(649m, s.PaidThisMonth);
        Assert.True(s.IsActive);
    }

    [Fact]
    public void Two_monthly_charges_are_not_yet_a_subscription()
    {
        // Two charges a month apart are one interval, and this is not enough to call a beat.
        Assert.Empty(SubscriptionDetector.Detect([C("SPOTIFY", 1, 5, 119m), C("SPOTIFY", 2, 5, 119m)], new DateOnly(2026, 2, 20)));
    }

    [Fact]
    public void A_skipped_month_keeps_the_monthly_beat()
    {
        var s = Assert.Single(SubscriptionDetector.Detect(
            [C("HOTSTAR", 1, 5, 299m), C("HOTSTAR", 2, 5, 299m), C("HOTSTAR", 4, 5, 299m), C("HOTSTAR", 5, 5, 299m)],
            new DateOnly(2026, 5, 10)));
        // The gap from February to April is two months, yet the cycle is still Monthly rather than
        // broken or longer.
        Assert.Equal(BillingCycle.Monthly, s.Cycle);
    }

    [Fact]
    public void Charges_on_the_same_day_are_one_bill()
    {
        var s = Assert.Single(SubscriptionDetector.Detect(
            [C("GOOGLE STORAGE", 1, 5, 100m), C("GOOGLE STORAGE", 1, 5, 100m), C("GOOGLE STORAGE", 2, 5, 200m), C("GOOGLE STORAGE", 3, 5, 200m)],
            new DateOnly(2026, 3, 10)));
        // Four rows on three distinct days count as three charges, because the two 5 January rows
        // are one bill.
        Assert.Equal(3, s.Charges);
        Assert.Equal(200m, s.Amount);
    }

    [Fact]
    public void An_amount_may_wobble_within_a_fifth_but_not_jump()
    {
        var today = new DateOnly(2026, 4, 10);
        // 469 and 499 differ by 30, about 6% of 469, which is well inside a fifth.
        Assert.Single(SubscriptionDetector.Detect(
            [C("TATA PLAY", 1, 5, 469m), C("TATA PLAY", 2, 5, 499m), C("TATA PLAY", 3, 5, 469m), C("TATA PLAY", 4, 5, 499m)], today));
        // A jump from 199 to 499 is 150% more, so the third charge does not continue the beat and
        // two alone do not qualify.
        Assert.Empty(SubscriptionDetector.Detect(
            [C("TATA PLAY", 1, 5, 199m), C("TATA PLAY", 2, 5, 199m), C("TATA PLAY", 3, 5, 499m)], today));
    }

    [Fact]
    public void A_beat_stops_counting_as_active_half_a_period_after_the_next_due_date()
    {
        IEnumerable<SubscriptionCharge> charges = [C("ZEE5", 1, 5, 99m), C("ZEE5", 2, 5, 99m), C("ZEE5", 3, 5, 99m)];

        // Next due 5 April; a monthly grace is 365/12/2 = 15 days, to 20 April inclusive.
        Assert.True(Assert.Single(SubscriptionDetector.Detect(charges, new DateOnly(2026, 4, 20))).IsActive);
        // 21 April is one day past the grace window, so the same beat is found but is no longer
        // active.
        Assert.False(Assert.Single(SubscriptionDetector.Detect(charges, new DateOnly(2026, 4, 21))).IsActive);
    }

    [Fact]
    public void A_month_still_owes_its_own_overdue_charge_but_not_an_earlier_months()
    {
        var april14 = new DateOnly(2026, 4, 14);
        var dueApril5 = SubscriptionDetector.Detect([C("ZEE5", 1, 5, 99m), C("ZEE5", 2, 5, 99m), C("ZEE5", 3, 5, 99m)], april14);
        // Due 5 April and still active on 14 April, so April's own unpaid charge of 99 remains.
        Assert.Equal(99m, new SubscriptionOverview(april14, dueApril5).RemainingThisMonth);

        // Next due 28 April, still active on 10 May: only the 28 May charge is May's.
        var may10 = new DateOnly(2026, 5, 10);
        var dueApril28 = SubscriptionDetector.Detect([C("ZEE5", 1, 28, 99m), C("ZEE5", 2, 28, 99m), C("ZEE5", 3, 28, 99m)], may10);
        // 28 April plus 15 days of grace runs to 13 May, so the beat is still active on 10 May,
        // but the overdue April charge is not counted.
        Assert.Equal(99m, new SubscriptionOverview(may10, dueApril28).RemainingThisMonth);
    }

    [Fact]
    public void A_household_basic_is_left_out_by_the_group_its_category_sits_in()
    {
        // The exclusion comes from the parent group "Loans", not from the merchant or the amount,
        // so three regular charges still yield nothing.
        Assert.Empty(SubscriptionDetector.Detect(
        [
            C("HDFC HOME LOAN", 1, 5, 42_000m, "Home loan · EMI", "Loans"),
            C("HDFC HOME LOAN", 2, 5, 42_000m, "Home loan · EMI", "Loans"),
            C("HDFC HOME LOAN", 3, 5, 42_000m, "Home loan · EMI", "Loans"),
        ], new DateOnly(2026, 3, 10)));
    }
}
