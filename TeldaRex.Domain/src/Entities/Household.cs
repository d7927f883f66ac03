using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>A tenant: one household's family accounts and portfolio.</summary>
public class Household : BaseEntity
{
    /// <summary>
    /// The root of the tenant; every IHouseholdOwned row carries this Id.
    /// </summary>
    public required string Name { get; set; }
    /// <summary>Base currency for net-worth math.</summary>
    public string BaseCurrency { get; set; } = "INR";
    /// <summary>
    /// Starts empty rather than null, so adding a member needs no null check.
    /// </summary>
    public ICollection<Member> Members { get; set; } = new List<Member>();
}
