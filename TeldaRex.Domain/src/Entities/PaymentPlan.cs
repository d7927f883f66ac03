using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A builder's milestone plan: Construction-Linked Plan, Time-Linked Plan or other.</summary>
public class PaymentPlan : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// A plan belongs to one property; its milestones run in Order.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid PropertyId { get; set; }
    public required string Name { get; set; }
    public PaymentPlanKind Kind { get; set; }
    /// <summary>Where the milestones came from, e.g. "manual".</summary>
    public string? Source { get; set; }
    /// <summary>
    /// The uploaded file the milestones were read from, if any.
    /// </summary>
    public Guid? SourceAttachmentId { get; set; }
    /// <summary>
    /// A percent, 5 by default: a 10,00,000 stage with GST applicable adds 50,000 of tax.
    /// </summary>
    public decimal GstPercent { get; set; } = 5m;
    public Property? Property { get; set; }
    /// <summary>
    /// Starts empty, so a plan can be saved before its stages are added.
    /// </summary>
    public List<PlanMilestone> Milestones { get; set; } = [];
}
