/*
 * Repeat period of a schedule; the numbers are not in period order, since Yearly is 3 and
 * Quarterly is 4.
 */
namespace TeldaRex.Domain.Enums;

public enum ScheduleFrequency
{
    OneOff = 0,
    Weekly = 1,
    Monthly = 2,
    Yearly = 3,
    Quarterly = 4,
    HalfYearly = 5
}
