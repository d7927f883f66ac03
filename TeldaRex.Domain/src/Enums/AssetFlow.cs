namespace TeldaRex.Domain.Enums;

// Whether a general-asset transaction added to or removed from the balance.
public enum AssetFlow
{
    /// <summary>
    /// Buy adds to the balance and Sell removes from it.
    /// </summary>
    Buy = 0,
    Sell = 1
}
