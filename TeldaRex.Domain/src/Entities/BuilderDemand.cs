/*
 * Records a builder's payment demand on a property, optionally tied to a payment-plan milestone,
 * with the asked amount split into base, tax and late interest.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class BuilderDemand : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid PropertyId { get; set; }
    public Guid? MilestoneId { get; set; }
    public DateOnly DemandDate { get; set; }
    public DateOnly DueDate { get; set; }
    /// <summary>
    /// These three parts add up to Total, for example base 100000, GST 5000 and interest 0 give
    /// 105000.
    /// </summary>
    public decimal BaseAmount { get; set; }
    public decimal GstAmount { get; set; }
    public decimal LatePaymentInterest { get; set; }
    /// <summary>Amount the builder is asking, including tax and interest.</summary>
    public decimal Total => BaseAmount + GstAmount + LatePaymentInterest;
    public DemandStatus Status { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }

    public Property? Property { get; set; }
    public PlanMilestone? Milestone { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so funding lines can be added or iterated without
    /// a check.
    /// </summary>
    public List<FundingLine> Funding { get; set; } = [];
}
