using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

/// <summary>
/// Unified user-facing ledger row. Its <see cref="Source"/> tells which kind of
/// record it came from; it is a plain DTO so the same shape works for forms and
/// read views.
/// </summary>
public sealed record LedgerEntry(
    Guid Id,
    DateOnly Date,
    LedgerSource Source,
    AssetClass AssetClass,
    Guid OwnerId,
    string OwnerName,
    string Title,
    string Subtitle,
    decimal AmountInr,
    string TypeLabel,
    Guid? CategoryId,
    string CategoryName,
    decimal? BalanceAfter = null,
    Guid? SavingsGoalId = null,
    string? SavingsGoalName = null,
    string? Notes = null);
