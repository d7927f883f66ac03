using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A family member within a household.</summary>
public class Member : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// A member always belongs to exactly one household.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public required string DisplayName { get; set; }
    /// <summary>
    /// Optional, since not every household records birth dates.
    /// </summary>
    public DateOnly? DateOfBirth { get; set; }
    /// <summary>
    /// How this person is related within the household.
    /// </summary>
    public RelationshipType Relationship { get; set; }
    /// <summary>
    /// Other names this member uses — maiden name, nickname, the name as it appears on a
    /// bank or conveyance document. Lets a noisy statement or deed line still match the
    /// right person. Empty when the member goes by a single name everywhere.
    /// </summary>
    public List<string> AliasNames { get; set; } = new();
    /// <summary>
    /// Null unless loaded with the query.
    /// </summary>
    public Household? Household { get; set; }
}
