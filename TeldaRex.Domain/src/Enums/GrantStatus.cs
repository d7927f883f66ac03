/*
 * Lifecycle state of a stock grant; Active is 0, so an unset status reads as Active.
 */
namespace TeldaRex.Domain.Enums;

public enum GrantStatus
{
    Active = 0,
    Completed = 1,
    Cancelled = 2
}
