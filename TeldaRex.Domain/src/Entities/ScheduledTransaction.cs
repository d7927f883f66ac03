/*
 * A planned payment against one account, due on DueDate. It may be tied to a category, insurance
 * policy, loan or property, and it starts as a Pending one-off. Once settled, it can link to the
 * real transaction and record when it was completed. NextDueDate gives the following due date for
 * repeating schedules.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class ScheduledTransaction : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid AccountId { get; set; }
    public Guid? CategoryId { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal Amount { get; set; } // negative for expense
    public required string Description { get; set; }
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.OneOff;
    public ScheduledTransactionStatus Status { get; set; } = ScheduledTransactionStatus.Pending;
    public Guid? LinkedTransactionId { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public string? Notes { get; set; }

    public Guid? InsurancePolicyId { get; set; }

    public Guid? LoanId { get; set; }

    public Guid? PropertyId { get; set; }

    public Account? Account { get; set; }
    public Category? Category { get; set; }
    public InsurancePolicy? InsurancePolicy { get; set; }

    /// <summary>
    /// Moves DueDate forward by one period chosen by Frequency. For example, Monthly from 31
    /// January gives the last day of February, because AddMonths clamps to the month's end. OneOff,
    /// and any value not listed, returns DueDate unchanged.
    /// </summary>
    public DateOnly NextDueDate() => Frequency switch
    {
        ScheduleFrequency.Weekly => DueDate.AddDays(7),
        ScheduleFrequency.Monthly => DueDate.AddMonths(1),
        ScheduleFrequency.Quarterly => DueDate.AddMonths(3),
        ScheduleFrequency.HalfYearly => DueDate.AddMonths(6),
        ScheduleFrequency.Yearly => DueDate.AddYears(1),
        _ => DueDate
    };
}
