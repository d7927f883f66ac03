namespace TeldaRex.Application.Transactions;

/// <summary>Which way money moves in a ledger view.</summary>
public enum LedgerDirection
{
    /// <summary>
    /// Applies no filter on direction.
    /// </summary>
    All,
    /// <summary>
    /// Money coming in, that is, positive amounts.
    /// </summary>
    In,
    /// <summary>
    /// Money going out, that is, negative amounts.
    /// </summary>
    Out
}
