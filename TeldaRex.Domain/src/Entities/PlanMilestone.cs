using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>One stage of a payment plan; carries either a percent or a fixed amount.</summary>
public class PlanMilestone : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// One stage of the plan, named by the builder.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid PlanId { get; set; }
    /// <summary>
    /// Sort key within the plan, since insertion order is not kept.
    /// </summary>
    public int Order { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Meant to hold either Percent of the agreement value or a fixed Amount; nothing here stops
    /// both or neither.
    /// </summary>
    public decimal? Percent { get; set; }
    public decimal? Amount { get; set; }
    public DateOnly? ExpectedDate { get; set; }
    /// <summary>
    /// Set when the stage is actually reached; ExpectedDate is the builder's forecast.
    /// </summary>
    public DateOnly? ActualDate { get; set; }
    public MilestoneStatus Status { get; set; }
    public bool GstApplicable { get; set; } = true;
    public PaymentPlan? Plan { get; set; }
}
