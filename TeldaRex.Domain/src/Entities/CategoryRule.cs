/*
 * Maps a match key, within a match scope, to the category an item matching it should receive, with
 * an optional sample description.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class CategoryRule : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public CategoryMatchScope Scope { get; set; }
    public required string MatchKey { get; set; }
    public Guid CategoryId { get; set; }
    public string? SampleDescription { get; set; }
    public Category? Category { get; set; }
}
