/*
 * State of a vest tranche; GrantVest starts each tranche at Scheduled.
 */
namespace TeldaRex.Domain.Enums;

public enum VestStatus
{
    Scheduled = 0,
    Vested = 1,
    Forfeited = 2
}
