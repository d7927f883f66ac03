using TeldaRex.Domain.Enums;
using TeldaRex.Application.Ingestion.Equity;

namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// A decoded statement inside a batch, independent of whether it came from a
/// bank, a card or a broker — each has a different extraction shape, but by
/// the time it is holdings, transactions or an investment-transaction list,
/// the rest of the pipeline is generic.
/// </summary>
public sealed record BatchStatement(string FileName, Guid ImportId, ExtractedStatement? Extracted, ExtractedPortfolioStatement? Portfolio,
    string? UnlockedPassword = null)
{
    /// <summary>
    /// Exactly one of Extracted and Portfolio is expected to be set; every accessor below switches
    /// on Portfolio and dereferences Extracted otherwise, so a record with neither throws on first
    /// access.
    /// </summary>
    public bool IsEquity => Portfolio is not null;

    public string? AccountNumber => IsEquity ? Portfolio!.AccountNumber : Extracted!.AccountNumber;
    public string? InstitutionCode => IsEquity ? Portfolio!.InstitutionCode : Extracted!.InstitutionCode;
    /// <summary>
    /// Bank name falls back to the institution code, then to the literal "Account", so the label is
    /// never null for a bank or card.
    /// </summary>
    public string InstitutionName => IsEquity ? Portfolio!.BrokerName
        : Extracted!.BankName ?? Extracted.InstitutionCode ?? "Account";

    public DateOnly? PeriodStart => IsEquity ? Portfolio!.PeriodStart : Extracted!.PeriodStart;
    public DateOnly? PeriodEnd => IsEquity ? Portfolio!.PeriodEnd : Extracted!.PeriodEnd;
    public int RowCount => IsEquity ? Portfolio!.TradeCount : Extracted!.Transactions.Count;

    /// <summary>
    /// Whether the end date only exists because a fallback cover window or
    /// the last transaction row produced one — false when the statement
    /// printed its period on the page. Broker statements print an explicit
    /// window, so the flag only marks banks and cards.
    /// </summary>
    public bool PeriodFromRows => !IsEquity && Extracted!.PeriodFromRows;

    /// <summary>
    /// Null for broker statements means "not applicable", not "failed"; banks and cards are checked
    /// to within one cent.
    /// </summary>
    public bool? Reconciles => IsEquity ? null : Extracted!.BalanceReconciles(0.01m);

    /// <summary>
    /// The key is recomputed on every read, so grouping depends on these inputs staying stable.
    /// </summary>
    public StatementAccountKey Key => StatementAccountKey.From(InstitutionCode, AccountNumber, FileName);
}
