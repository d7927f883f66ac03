namespace TeldaRex.Application.Transactions;

/// <summary>
/// A row in the ledger as the Edit screen sees it: source pair (source + Id), kind, owner display name, the
/// transaction date, amount, description, category and note, plus an optional label for the kind. Also
/// carries a trade block (trade type/symbol/quantity/price/fees/currency) for investment deals, and
/// optional "managed by" details naming what manages the entry and where it is handled.
/// </summary>
public sealed record LedgerEditView(
    Guid Id,
    LedgerSource Source,
    LedgerEditKind Kind,
    string OwnerName,
    DateOnly Date,
    decimal Amount,
    string Description,
    Guid? CategoryId,
    string Note,
    bool Imported,
    string? KindLabel = null,
    Domain.Enums.TradeType? TradeType = null,
    string? Symbol = null,
    decimal Quantity = 0m,
    decimal Price = 0m,
    decimal Fees = 0m,
    string? Currency = null,
    string? ManagedBy = null,
    string? ManagedRoute = null);

/// <summary>What the Edit save posts back: the editable fields, plus quantity, price and fees for investment deals.</summary>
public sealed record LedgerEdit(
    DateOnly Date,
    decimal Amount,
    string Description,
    Guid? CategoryId,
    string Note,
    decimal Quantity = 0m,
    decimal Price = 0m,
    decimal Fees = 0m);
