namespace TeldaRex.Domain.Tax;

// The class of a capital gain, which decides its rate.
public enum GainClass
{
    EquityShort,
    EquityLong,
    /// <summary>
    /// Slab means taxed at the income slab rates.
    /// </summary>
    Slab,
    OtherLong
}
