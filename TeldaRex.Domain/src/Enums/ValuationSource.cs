namespace TeldaRex.Domain.Enums;

public enum ValuationSource
{
    Manual = 0,
    PriceApi = 1,
    /// <summary>
    /// Statement values come from imported statements.
    /// </summary>
    Statement = 2,
    // The account's opening balance, kept as the first point of its series.
    Opening = 3
}
