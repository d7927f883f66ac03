/*
 * Looks up a household's category for a loan kind's EMI or principal by name and creates it under
 * a top-level "Loans" expense category when missing, adding that parent first if needed. EMI
 * categories get no necessity, while principal categories are marked Need.
 */
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Loans;

/// Resolves (creating on the fly) the categories loan-posted transactions use: each loan kind's
/// EMI category and the corresponding principal category.
public static class LoanCategories
{
    public static Task<Guid> EmiAsync(ITransactionService transactions, Guid householdId, LoanKind kind, CancellationToken ct)
        => EnsureAsync(transactions, householdId, DefaultCategories.EmiCategory(kind), null, ct);

    public static Task<Guid> PrincipalAsync(ITransactionService transactions, Guid householdId, LoanKind kind, CancellationToken ct)
        => EnsureAsync(transactions, householdId, DefaultCategories.PrincipalCategory(kind), CategoryNecessity.Need, ct);

    private static async Task<Guid> EnsureAsync(ITransactionService transactions, Guid householdId, string name,
        CategoryNecessity? necessity, CancellationToken ct)
    {
        var all = await transactions.ListCategoriesAsync(householdId, ct);
        // The name match ignores case and parent, so a same-named category anywhere in the
        // household is reused.
        var existing = all.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;
        // Only a top-level "Loans" counts as the parent; when none exists, one is created as a
        // Want expense.
        var parentId = all.FirstOrDefault(c => c.ParentId is null && string.Equals(c.Name, "Loans", StringComparison.OrdinalIgnoreCase))?.Id
                     ?? await transactions.AddCategoryAsync(householdId, "Loans", iconKey: "landmark", CategoryKind.Expense,
                         parentId: null, necessity: CategoryNecessity.Want, ct: ct);
        // The new category's id is returned, so repeat calls find it via the lookup above.
        return await transactions.AddCategoryAsync(householdId, name, iconKey: null, CategoryKind.Expense, parentId: parentId,
            necessity: necessity, ct: ct);
    }
}
