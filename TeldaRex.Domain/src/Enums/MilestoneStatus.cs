/*
 * Payment state of a property milestone, from expected through demanded to partly or fully paid.
 */
namespace TeldaRex.Domain.Enums;

public enum MilestoneStatus
{
    Expected = 0,
    Demanded = 1,
    PartlyPaid = 2,
    Paid = 3
}
