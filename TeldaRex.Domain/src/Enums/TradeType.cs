namespace TeldaRex.Domain.Enums;

public enum TradeType
{
    Unknown = 0,
    Buy = 1,
    Sell = 2,
    Dividend = 3,
    Split = 4,
    Bonus = 5,
    /// <summary>
    /// VestRsu and EsppPurchase are acquisitions like Buy, carrying lot data.
    /// </summary>
    VestRsu = 6,
    EsppPurchase = 7,
    // Shares moved in from another account: an acquisition like Buy, carrying lot data.
    TransferIn = 8
}
