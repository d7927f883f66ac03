using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.ScheduledTransactions;

/// <summary>
/// One row of the schedule. Sign follows the account convention: negative is an outflow.
/// </summary>
/// <remarks>
/// The three optional foreign keys below link a row to the insurance policy, loan or
/// property it pays for.
/// </remarks>
public sealed record ScheduledTransactionDto(
    Guid Id,
    DateOnly DueDate,
    Guid AccountId,
    string AccountName,
    decimal Amount,
    string Description,
    Guid? CategoryId,
    string? CategoryName,
    string? CategoryIconKey,
    ScheduleFrequency Frequency,
    ScheduledTransactionStatus Status,
    Guid? LinkedTransactionId,
    string? Notes,
    Guid? InsurancePolicyId = null,
    Guid? LoanId = null,
    Guid? PropertyId = null)
{
    /// <summary>
    /// The insurance policy, loan or property this row is paying for, if any.
    /// </summary>
    public Guid? InsurancePolicyId { get; init; } = InsurancePolicyId;
    /// <inheritdoc cref="InsurancePolicyId" />
    public Guid? LoanId { get; init; } = LoanId;
    /// <inheritdoc cref="InsurancePolicyId" />
    public Guid? PropertyId { get; init; } = PropertyId;

    /// <summary>
    /// Zero counts as income, so a zero-amount row is not shown as an outflow.
    /// </summary>
    public bool IsIncome => Amount >= 0;
    public bool IsPending => Status == ScheduledTransactionStatus.Pending;
    /// <summary>
    /// Every frequency except OneOff repeats.
    /// </summary>
    public bool IsRecurring => Frequency != ScheduleFrequency.OneOff;

    /// <summary>
    /// Only pending rows can be overdue or due today; a row with any other status drops out even
    /// when its date has passed.
    /// </summary>
    public bool IsOverdue(DateOnly today) => IsPending && DueDate < today;
    public bool IsDueToday(DateOnly today) => IsPending && DueDate == today;
}

/// <summary>Inputs for adding a schedule row from the page's dialog.</summary>
public sealed record NewScheduledTransaction(
    Guid AccountId,
    DateOnly DueDate,
    decimal Amount,
    string Description,
    Guid? CategoryId,
    ScheduleFrequency Frequency,
    string? Notes);
