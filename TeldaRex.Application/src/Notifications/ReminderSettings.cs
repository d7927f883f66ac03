namespace TeldaRex.Application.Notifications;

/// <summary>What to surface and when: the settings a reminder fire is planned from.</summary>
public sealed record ReminderSettings
{
    /// <summary>
    /// One shared instance; the record is immutable, so callers derive changed settings with a
    /// with-expression rather than altering it.
    /// </summary>
    public static ReminderSettings Default { get; } = new();

    public bool Enabled { get; init; } = true;

    /// <summary>Each entry is days BEFORE the premium due date; an entry of 0 is the due date itself.</summary>
    public int[] PremiumLeadDays { get; init; } = [15, 3, 0];

    /// <summary>
    /// Days before the renewal date, 0 being the date itself; the other lead-day arrays read the
    /// same way.
    /// </summary>
    public int[] RenewalLeadDays { get; init; } = [30, 7, 0];

    public int[] MaturityLeadDays { get; init; } = [90, 30, 7];

    public int[] SurvivalLeadDays { get; init; } = [30, 0];

    /// <summary>Keep re-prompting for overdue/missed work.</summary>
    public bool OverdueReminders { get; init; } = true;

    /// <summary>
    /// 1 adds a reminder on the day before the demand falls due.
    /// </summary>
    public int[] DemandLeadDays { get; init; } = [15, 7, 1, 0];

    /// <summary>0 = the due date itself.</summary>
    public int[] PropertyBillLeadDays { get; init; } = [7, 0];

    public int[] EmiLeadDays { get; init; } = [3, 0];

    public int[] VestLeadDays { get; init; } = [7, 0];

    /// <summary>What local time a reminder is meant to fire at.</summary>
    public TimeOnly FireAtLocal { get; init; } = new(9, 0);

    /// <summary>How far past today a rule re-plans its entries.</summary>
    public int HorizonDays { get; init; } = 60;
}
