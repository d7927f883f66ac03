/*
 * One sale's draw on one lot, with its gain and holding period in days.
 */
namespace TeldaRex.Domain.Services;

public sealed record RealizedGain(
    DateOnly AcquiredDate,
    DateOnly SellDate,
    decimal Quantity,
    decimal CostBasis,
    decimal Proceeds,
    string LotId = "",
    TradeLeg? Sale = null)
{
    public decimal Gain => Proceeds - CostBasis;

    public int HoldingDays => SellDate.DayNumber - AcquiredDate.DayNumber;
}
