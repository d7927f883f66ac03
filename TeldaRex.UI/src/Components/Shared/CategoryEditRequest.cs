using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>Payload for a create/edit of a category (<see cref="Kind"/> distinguishes Category vs Subcategory).</summary>
public sealed record CategoryEditRequest(
    CategoryDto? Category,
    Guid? ParentId,
    CategoryKind Kind,
    IReadOnlyList<CategoryDto> All);
