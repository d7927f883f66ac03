namespace TeldaRex.Domain.Enums;

// Which lot a sale draws from.
public enum LotRelief
{
    // Oldest lot first.
    Fifo = 0,
    // A specific lot, chosen at entry.
    SpecificId = 1,
    // Costliest lot first.
    HighestCost = 2,
    // Cheapest lot first.
    LowestCost = 3
}
