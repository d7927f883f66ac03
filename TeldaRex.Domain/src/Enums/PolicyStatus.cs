/*
 * State of an insurance policy; Active is 0, the default value of the enum.
 */
namespace TeldaRex.Domain.Enums;

public enum PolicyStatus
{
    Active = 0,
    Lapsed = 1,
    Matured = 2,
    Surrendered = 3,
    Expired = 4,
    Cancelled = 5
}
