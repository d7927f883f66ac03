namespace TeldaRex.Domain.Tax;

// The regime a tax plan chooses. Numbered differently from
// TeldaRex.Domain.Enums.TaxRegime.
public enum TaxRegimeChoice
{
    /// <summary>
    /// New = 0 here but 2 in TaxRegime; convert between them by name, never by casting.
    /// </summary>
    New,
    Old,
}
