using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Loans;

/// <summary>
/// A single row of the bill calendar: an instalment's scheduled transaction with its due date,
/// amount, description and status, and the transaction it is linked to once paid.
/// </summary>
public sealed record LoanBillView(
    Guid Id,
    DateOnly DueDate,
    decimal Amount,
    string Description,
    ScheduledTransactionStatus Status,
    Guid? LinkedTransactionId);
