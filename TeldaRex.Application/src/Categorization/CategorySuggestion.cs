using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// A category suggestion: the suggested category and the source it came from.
/// </summary>
/// <param name="CategoryId">The suggested category id.</param>
/// <param name="Source">The source the suggestion came from.</param>
public readonly record struct CategorySuggestion(Guid CategoryId, CategorySource Source);
