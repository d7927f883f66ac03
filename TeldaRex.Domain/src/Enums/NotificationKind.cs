namespace TeldaRex.Domain.Enums;

public enum NotificationKind
{
    PremiumDue = 0,
    PremiumOverdue = 1,
    PolicyRenewal = 2,
    Maturity = 3,
    SurvivalBenefit = 4,
    NeedsReview = 5,
    Test = 6,
    /// <summary>
    /// The values from here on carry their own lead-time rules.
    /// </summary>
    EmiDue = 7,         // upcoming loan EMI debit, N days ahead
    DemandDue = 8,      // outstanding property demand, from its due date
    PropertyBillDue = 9, // maintenance/property bill deadline, N days ahead
    EmiSwitch = 10,     // a tranche flipped floating → fixed
    VestDue = 11,       // upcoming grant vest
    Goal = 12           // a savings goal
}
