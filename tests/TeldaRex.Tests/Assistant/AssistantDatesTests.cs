using TeldaRex.Application.Assistant;

namespace TeldaRex.Tests.Assistant;

public class AssistantDatesTests
{
    [Fact]
    public void A_date_without_a_year_is_the_latest_one_not_after_today()
    {
        var newYear = new DateOnly(2025, 1, 10);
        Assert.Equal(new DateOnly(2025, 1, 5), AssistantDates.Parse("5 Jan", newYear));
        Assert.Equal(new DateOnly(2025, 1, 10), AssistantDates.Parse("January 10", newYear));
        // Later in the year than today: last year's.
        Assert.Equal(new DateOnly(2024, 12, 28), AssistantDates.Parse("28 Dec", newYear));
        // Day before month.
        Assert.Equal(new DateOnly(2024, 5, 4), AssistantDates.Parse("04/05", newYear));

        // 29 Feb is kept in a leap year and becomes 28 Feb in another.
        Assert.Equal(new DateOnly(2024, 2, 29), AssistantDates.Parse("29 Feb", new DateOnly(2024, 3, 1)));
        Assert.Equal(new DateOnly(2025, 2, 28), AssistantDates.Parse("29 Feb", new DateOnly(2025, 3, 1)));
    }
}
