using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

public interface ICategoryEditService
{
    Task<CategoryEditPreview> PreviewAsync(Guid transactionId, CancellationToken ct = default);

    /// <summary>
    /// A null categoryId clears the category. scope decides which other matching transactions
    /// change along with this one. The transaction and the category must both be the household's.
    /// </summary>
    Task<CategoryEditResult> ApplyAsync(Guid householdId, Guid transactionId, Guid? categoryId, CategoryMatchScope scope,
        CancellationToken ct = default);
}
