using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

/// <summary>Category flattened for the picker (parents + children), in stable display order.</summary>
public sealed record CategoryDto(
    Guid Id,
    string Name,
    string IconKey,
    CategoryKind Kind,
    Guid? ParentId = null,
    CategoryNecessity? Necessity = null,
    CategoryNecessity? EffectiveNecessity = null)
{
    /// <summary>
    /// A category counts as a subcategory exactly when it has a parent link; top-level categories
    /// leave ParentId null, so the picker can group children under their parent without a separate
    /// flag that could disagree with ParentId.
    /// </summary>
    public bool IsSub => ParentId is not null;
}

/// <summary>Input for a manually entered transaction. Amount is SIGNED (income + / expense −).</summary>
public sealed record NewTransaction(
    Guid AccountId,
    DateOnly Date,
    decimal SignedAmount,
    string Description,
    Guid? CategoryId,
    CategorySource Source = CategorySource.Manual);

/// <summary>A prefix-suggestion: last time a description was used, with its account/category/amount magnitude.</summary>
public sealed record DescriptionSuggestion(
    string Description,
    Guid AccountId,
    Guid? CategoryId,
    decimal LastAmount);

/// <summary>A transaction flattened for the "Ultimas Movimentações" list (signed Amount).</summary>
public sealed record TransactionListItem(
    Guid Id,
    DateOnly Date,
    Guid AccountId,
    string AccountName,
    string Description,
    decimal Amount,
    Guid? CategoryId,
    string CategoryName,
    string? CategoryIconKey = null,
    Guid? SavingsGoalId = null,
    string? SavingsGoalName = null);
