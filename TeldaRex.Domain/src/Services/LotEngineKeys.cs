/*
 * Converts stored transactions into trade legs for the lot engine. Acquisitions get a lot name
 * from their LotId or, failing that, a name built from the transaction Id. A sell naming
 * ClosesLotId is forced to specific-lot relief, and all other types carry no lot name.
 */
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

public static class LotEngineKeys
{
    public static string LotIdOf(SecurityTransaction t) =>
        !string.IsNullOrWhiteSpace(t.LotId) ? t.LotId! : "tx:" + t.Id.ToString("N");

    public static TradeLeg ToLeg(this SecurityTransaction t) =>
        t.Type switch
        {
            TradeType.Sell => new TradeLeg(
                t.TradeDate, t.Type, t.Quantity, t.Price, t.Fees, t.Taxes,
                t.ClosesLotId, !string.IsNullOrWhiteSpace(t.ClosesLotId) ? LotRelief.SpecificId : t.Relief, LotTerm.Unknown),
            TradeType.Buy or TradeType.Bonus
                or TradeType.VestRsu or TradeType.EsppPurchase =>
                new TradeLeg(t.TradeDate, t.Type, t.Quantity, t.Price, t.Fees, t.Taxes, LotIdOf(t), LotRelief.Fifo, t.Term),
            _ => new TradeLeg(t.TradeDate, t.Type, t.Quantity, t.Price, t.Fees, t.Taxes, null, LotRelief.Fifo, LotTerm.Unknown)
        };

    public static IEnumerable<TradeLeg> ToLegs(this IEnumerable<SecurityTransaction> rows) =>
        rows.OrderBy(t => t.TradeDate).ThenBy(t => t.Id).Select(ToLeg);
}
