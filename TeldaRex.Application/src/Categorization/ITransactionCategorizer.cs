/*
 * Suggests categories for a household's transaction descriptions, returned as a map keyed by
 * string.
 */
namespace TeldaRex.Application.Categorization;

public interface ITransactionCategorizer
{
    Task<IReadOnlyDictionary<string, CategorySuggestion>> SuggestAsync(Guid householdId,
        IReadOnlyList<string> descriptions, CancellationToken ct = default);
}
