/*
 * Replays a security's trade legs in date order to rebuild its cost-basis lots and the gains
 * realized by each sale. Acquisitions append lots, splits rescale every open lot, and each sell
 * draws lots down through Consume, which appends RealizedGain records and removes exhausted lots.
 * Both lists are local to one Replay call, and the lots still open at the end become immutable Lot
 * records.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

public static class FifoLotEngine
{
    /// <summary>
    /// Quantity and UnitCost are settable because splits rescale both and partial sells reduce
    /// Quantity in place.
    /// </summary>
    private sealed class MutableLot
    {
        public MutableLot(string id, DateOnly acquiredDate, decimal quantity, decimal unitCost, LotTerm term)
        {
            Id = id;
            AcquiredDate = acquiredDate;
            Quantity = quantity;
            UnitCost = unitCost;
            Term = term;
        }

        public string Id { get; }

        public DateOnly AcquiredDate { get; }

        public decimal Quantity { get; set; }

        public decimal UnitCost { get; set; }

        public LotTerm Term { get; }
    }

    public static LotReplayResult Replay(IEnumerable<TradeLeg> trades)
    {
        var lots = new List<MutableLot>();
        var realized = new List<RealizedGain>();
        // Counts generated names per date so legs without a LotId get distinct names such as
        // 2024-03-01#1, then #2; a leg with its own LotId does not advance the counter.
        var opened = new Dictionary<DateOnly, int>();

        string NameLot(TradeLeg leg)
        {
            if (!string.IsNullOrWhiteSpace(leg.LotId)) return leg.LotId!;
            var seq = opened.GetValueOrDefault(leg.Date) + 1;
            opened[leg.Date] = seq;
            return $"{leg.Date:yyyy-MM-dd}#{seq}";
        }

        // OrderBy is stable, so legs sharing a date keep their input order, which decides which
        // lot a same-day sell can reach.
        foreach (var leg in trades.OrderBy(t => t.Date))
        {
            switch (leg.Type)
            {
                case TradeType.Buy:
                case TradeType.VestRsu:
                case TradeType.EsppPurchase:
                    {
                        if (leg.Quantity <= 0m) throw new ArgumentException($"Buy leg on {leg.Date} must have positive quantity.");
                        // Fees are folded into the basis: 10 shares at 5 with 2 fees cost 52, a
                        // unit cost of 5.2.
                        var totalCost = leg.Quantity * leg.Price + leg.Fees;
                        lots.Add(new MutableLot(NameLot(leg), leg.Date, leg.Quantity, totalCost / leg.Quantity, leg.Term));
                        break;
                    }
                case TradeType.Bonus:
                    {
                        // Bonus shares carry zero cost basis, so their whole sale price later
                        // counts as gain.
                        lots.Add(new MutableLot(NameLot(leg), leg.Date, leg.Quantity, 0m, leg.Term));
                        break;
                    }
                case TradeType.Split:
                    {
                        // Quantity holds the split ratio here, and a zero ratio would divide by
                        // zero in the unit cost.
                        if (leg.Quantity <= 0m) throw new ArgumentException($"Split leg on {leg.Date} must have a positive ratio.");
                        foreach (var lot in lots)
                        {
                            // Total basis is unchanged: 10 at 5.2 with a ratio of 2 becomes 20 at
                            // 2.6.
                            lot.Quantity = lot.Quantity * leg.Quantity;
                            lot.UnitCost = lot.UnitCost / leg.Quantity;
                        }
                        break;
                    }
                case TradeType.Sell:
                    {
                        Consume(lots, realized, leg);
                        break;
                    }
                // Dividends leave lots untouched.
                case TradeType.Dividend:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(trades), $"Unsupported trade type {leg.Type} on {leg.Date}.");
            }
        }

        var open = lots.Select(l => new Lot(l.AcquiredDate, l.Quantity, l.UnitCost, l.Id, l.Term)).ToList();
        return new LotReplayResult(open, realized);
    }

    private static void Consume(List<MutableLot> lots, List<RealizedGain> realized, TradeLeg sell)
    {
        var remaining = sell.Quantity;
        if (remaining <= 0m) throw new ArgumentException($"Sell leg on {sell.Date} must have positive quantity.");

        var holdings = lots.Sum(l => l.Quantity);
        if (remaining > holdings) throw new InvalidOperationException($"Sell of {remaining} on {sell.Date} exceeds holdings of {holdings}.");

        // Fees and taxes are spread over the sold units: selling 20 at 10 with 4 fees and 6 taxes
        // gives 10 - 10/20 = 9.5 per unit.
        var netProceedsPerUnit = sell.Price - (sell.Fees + sell.Taxes) / sell.Quantity;

        // SpecificId puts the named lot first and falls back to the others in list order if it is
        // short; cost orders keep acquisition order among ties; anything else, including
        // SpecificId without a LotId, is plain FIFO.
        IEnumerable<MutableLot> order = sell.Relief switch
        {
            LotRelief.SpecificId when !string.IsNullOrWhiteSpace(sell.LotId) =>
                lots.Where(l => l.Id == sell.LotId).Concat(lots.Where(l => l.Id != sell.LotId)),
            LotRelief.HighestCost => lots.OrderByDescending(l => l.UnitCost),
            LotRelief.LowestCost => lots.OrderBy(l => l.UnitCost),
            _ => lots
        };

        // ToList fixes the order before any lot is drawn down.
        foreach (var lot in order.ToList())
        {
            if (remaining <= 0m) break;
            var take = Math.Min(lot.Quantity, remaining);
            realized.Add(new RealizedGain(lot.AcquiredDate, sell.Date, take, take * lot.UnitCost, take * netProceedsPerUnit, lot.Id, sell));
            lot.Quantity -= take;
            remaining -= take;
        }

        // Removal happens after the loop so the list is not changed while being ordered.
        lots.RemoveAll(l => l.Quantity == 0m);
    }
}
