using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// Categories nest one level through ParentId; a root has a null parent.
/// </summary>
public class Category : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Nothing shown stops a cycle, so code that climbs this chain cannot assume it ends.
    /// </summary>
    public Guid? ParentId { get; set; }
    public string? IconKey { get; set; }

    /// <summary>Reporting kind of the category.</summary>
    public CategoryKind Kind { get; set; }

    /// <summary>For expenses: whether the line is a need or a want (null for other kinds).</summary>
    public CategoryNecessity? Necessity { get; set; }
    public Category? Parent { get; set; }
}
