namespace TeldaRex.Domain.Enums;

public static class PremiumFrequencyExtensions
{
    /// <summary>Premiums falling due in a year. Used by the month-on-month comparison, which otherwise
    /// compares a full premium on one month against nothing on the next.</summary>
    public static int PerYear(this PremiumFrequency f) => f switch
    {
        PremiumFrequency.Monthly => 12,
        PremiumFrequency.Quarterly => 4,
        PremiumFrequency.HalfYearly => 2,
        PremiumFrequency.Yearly => 1,
        _ => 0,
    };

    /// <summary>
    /// AddMonths clamps to the month's last day, so 31 Jan steps to 28 or 29 Feb and the dates
    /// after that stay on that day. An unlisted frequency returns the date unchanged.
    /// </summary>
    public static DateOnly Next(this PremiumFrequency f, DateOnly due) => f switch
    {
        PremiumFrequency.Monthly => due.AddMonths(1),
        PremiumFrequency.Quarterly => due.AddMonths(3),
        PremiumFrequency.HalfYearly => due.AddMonths(6),
        PremiumFrequency.Yearly => due.AddYears(1),
        _ => due,
    };

    /// <summary>
    /// The grace a payment gets before it lapses, which the frequency decides rather than every screen
    /// guessing for itself. Monthly cover gets 15 days; everything longer carries 30 days.
    /// </summary>
    public static int DefaultGraceDays(this PremiumFrequency f) => f == PremiumFrequency.Monthly ? 15 : 30;
}
