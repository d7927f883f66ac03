/*
 * Stage of a property, from booking through construction and handover to use or sale.
 */
namespace TeldaRex.Domain.Enums;

public enum PropertyStatus
{
    Booked = 0,
    UnderConstruction = 1,
    HandedOver = 2,
    SelfOccupied = 3,
    LetOut = 4,
    Sold = 5
}
