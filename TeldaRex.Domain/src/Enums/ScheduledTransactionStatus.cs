/*
 * State of a scheduled transaction; entities start as Pending, which is also 0.
 */
namespace TeldaRex.Domain.Enums;

public enum ScheduledTransactionStatus
{
    Pending = 0,
    Done = 1,
    Skipped = 2
}
