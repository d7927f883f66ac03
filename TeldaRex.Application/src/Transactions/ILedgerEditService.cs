using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

/// <summary>Which per-family ledger a transaction shown anywhere in the app lives in.</summary>
public enum LedgerSource
{
    /// <summary>
    /// Rows that sit in the cash transactions table.
    /// </summary>
    Cash,
    /// <summary>
    /// Rows that sit in the trade ledger.
    /// </summary>
    Trade,
    /// <summary>
    /// Rows that adjust an asset's value.
    /// </summary>
    AssetAdjustment
}

/// <summary>The editable shape a ledger row resolves to (which fields the caller may change).</summary>
public enum LedgerEditKind
{
    /// <summary>Plain cash/income/expense row.</summary>
    Cash,
    /// <summary>Account-to-account move.</summary>
    Transfer,
    /// <summary>Asset purchases/additions.</summary>
    Entry,
    /// <summary>Equity trade.</summary>
    Trade,
    /// <summary>Metal additions.</summary>
    Metal,
    /// <summary>Cash flow tied to a manual trade/metals entry.</summary>
    AssetFlow,
    /// <summary>Managed-account statement rows.</summary>
    Managed
}

/// <summary>Reads, edits and deletes a single ledger row.</summary>
public interface ILedgerEditService
{
    /// <summary>
    /// The householdId scopes the lookup; the same id under another household or source names a
    /// different row.
    /// </summary>
    Task<LedgerEditView> GetAsync(Guid householdId, LedgerSource source, Guid id, CancellationToken ct = default);

    /// <summary>
    /// The LedgerEditKind of the row from GetAsync decides which fields in the edit may change.
    /// </summary>
    Task UpdateAsync(Guid householdId, LedgerSource source, Guid id, LedgerEdit edit, CancellationToken ct = default);

    /// <summary>
    /// The source must match the ledger the row lives in, as with GetAsync.
    /// </summary>
    Task DeleteAsync(Guid householdId, LedgerSource source, Guid id, CancellationToken ct = default);
}
