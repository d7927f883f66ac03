namespace TeldaRex.Domain.Enums;

// The length of one vest period, in months.
public enum VestFrequency
{
    /// <summary>
    /// The value is the number of months, so (int)Quarterly = 3 can go straight to AddMonths.
    /// </summary>
    Monthly = 1,
    Quarterly = 3,
    HalfYearly = 6,
    Yearly = 12,
}
