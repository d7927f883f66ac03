using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

/// <summary>
/// Every method is scoped to a household, so rows of other households are not touched.
/// </summary>
public interface ITransactionService
{
    /// <summary>Seeds starter categories for a household.</summary>
    Task EnsureDefaultCategoriesAsync(Guid householdId, CancellationToken ct = default);

    /// <summary>
    /// Subcategories appear in the same flat list and link to their parent by id.
    /// </summary>
    Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(Guid householdId, CancellationToken ct = default);

    /// <summary>Adds a category; <paramref name="parentId"/> makes it a subcategory,
    /// <paramref name="necessity"/> tags it (null = uncategorized).</summary>
    Task<Guid> AddCategoryAsync(Guid householdId, string name, string iconKey, CategoryKind kind = default,
        CancellationToken ct = default, Guid? parentId = null, CategoryNecessity? necessity = null);

    /// <summary>Renames/re-icons a category or reparents/retags it.</summary>
    Task UpdateCategoryAsync(Guid householdId, Guid categoryId, string name, string iconKey,
        CategoryKind kind = default, CancellationToken ct = default,
        Guid? parentId = null, CategoryNecessity? necessity = null);

    /// <summary>Deletes a category; returns false if it could not be deleted.</summary>
    Task<bool> DeleteCategoryAsync(Guid householdId, Guid categoryId, CancellationToken ct = default);

    /// <summary>
    /// Null account or category means no filter on it, and null dates leave that end of the range
    /// open. At most take rows are returned, so a large range can be cut short.
    /// </summary>
    Task<IReadOnlyList<TransactionListItem>> ListAsync(Guid householdId, Guid? accountId = null, Guid? categoryId = null,
        int take = 500, DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default);

    /// <summary>Changes a transaction's category.</summary>
    Task SetCategoryAsync(Guid householdId, Guid transactionId, Guid? categoryId, CancellationToken ct = default);

    /// <summary>Sets (or clears) the notes on a transaction.</summary>
    Task SetNotesAsync(Guid householdId, Guid transactionId, string? notes, CancellationToken ct = default);

    /// <summary>Adds a single hand-entered transaction; positive = money in, negative = money out.</summary>
    Task<Guid> AddAsync(Guid householdId, Guid accountId, DateOnly date, decimal signedAmount,
        string description, Guid? categoryId, CancellationToken ct = default);

    /// <summary>Adds many hand-entered lines.</summary>
    Task<IReadOnlyList<Guid>> AddManyAsync(Guid householdId, IReadOnlyList<NewTransaction> rows,
        CancellationToken ct = default);

    /// <summary>
    /// Records a payment toward an asset/loan out of <paramref name="fromAccountId"/>.
    /// </summary>
    Task<Guid> AddAssetPaymentAsync(Guid householdId, Guid fromAccountId, DateOnly date, decimal amount,
        string description, Guid? loanEventId = null, CancellationToken ct = default);

    /// <summary>Records a matched pair: out of one account, into another.</summary>
    Task<Guid> AddTransferAsync(Guid householdId, Guid fromAccountId, Guid toAccountId, DateOnly date,
        decimal amount, string note, CancellationToken ct = default);

    /// <summary>Recent description strings beginning with <paramref name="prefix"/>, for autocomplete dropdowns.</summary>
    Task<IReadOnlyList<DescriptionSuggestion>> SuggestDescriptionsAsync(Guid householdId, string prefix,
        int take = 8, CancellationToken ct = default);

    /// <summary>Deletes a transaction; returns whether it was removed.</summary>
    Task<bool> DeleteAsync(Guid householdId, Guid transactionId, CancellationToken ct = default);
}
