/*
 * Marks an entity as belonging to one household through a settable HouseholdId.
 */
namespace TeldaRex.Domain.Common;

public interface IHouseholdOwned
{
    Guid HouseholdId { get; set; }
}
