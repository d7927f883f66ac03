/*
 * Holds the input and view records for payment plans and their milestones, with views deriving
 * totals, GST sums and schedule delay from the stored milestone figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

public sealed record PaymentPlanInput(string Name, PaymentPlanKind Kind, decimal GstPercent, IReadOnlyList<MilestoneInput> Milestones, string? Source = null);
public sealed record MilestoneView(Guid Id, int Order, string Name, decimal? Percent, decimal? Amount, bool GstApplicable, DateOnly? ExpectedDate, DateOnly? ActualDate, MilestoneStatus Status, decimal BaseAmount, decimal GstAmount, decimal Demanded, decimal Paid)
{
    public decimal Total => BaseAmount + GstAmount;
    /// <summary>
    /// Subtracts expected from actual day numbers, so expected day 100 and actual day 105 give 5;
    /// an early date gives a negative value, and a missing date gives null.
    /// </summary>
    public int? DelayDays => ExpectedDate.HasValue && ActualDate.HasValue ? ActualDate.Value.DayNumber - ExpectedDate.Value.DayNumber : null;
}
public sealed record PaymentPlanView(Guid Id, string Name, PaymentPlanKind Kind, decimal GstPercent, string? Source, IReadOnlyList<MilestoneView> Milestones)
{
    public decimal TotalBase => Milestones.Sum(m => m.BaseAmount);
    public decimal TotalGst => Milestones.Sum(m => m.GstAmount);
    /// <summary>
    /// Only positive delays are summed, so early milestones never offset late ones.
    /// </summary>
    public int CumulativeDelayDays => Milestones.Where(m => (m.DelayDays ?? 0) > 0).Sum(m => m.DelayDays!.Value);
}
