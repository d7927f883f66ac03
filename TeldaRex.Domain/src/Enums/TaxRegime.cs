namespace TeldaRex.Domain.Enums;

// The income-tax regime of a filed return.
public enum TaxRegime
{
    Unknown = 0,
    /// <summary>
    /// Old = 1 and New = 2; TaxRegimeChoice numbers them the other way.
    /// </summary>
    Old,
    New
}
