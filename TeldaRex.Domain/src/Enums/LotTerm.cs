namespace TeldaRex.Domain.Enums;

// The holding period of a capital-gains lot or sale; Unknown where it is not
// settled.
public enum LotTerm
{
    /// <summary>
    /// Unknown means the holding period is not yet settled, not that it is short.
    /// </summary>
    Unknown = 0,
    ShortTerm = 1,
    LongTerm = 2
}
