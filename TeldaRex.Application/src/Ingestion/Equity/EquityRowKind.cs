namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>
/// The type of a broker row, so the setup import can
/// bring dividends across — in an investment account a dividend posting is an
/// <b>income</b>, never a transfer.
/// </summary>
public enum EquityRowKind
{
    /// <summary>
    /// Dividend is kept apart from Trade because an investment account books a dividend as income,
    /// never as a transfer.
    /// </summary>
    Trade,
    Dividend,
    Cash,
}
