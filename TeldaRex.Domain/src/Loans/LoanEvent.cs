/*
 * Builds immutable loan-timeline events: each factory gives the record a fresh id from
 * Uuid7.NewId(), sets its Kind, and fills only the fields that kind uses. Every other field keeps
 * its default: zero amounts and charges, null rate, modes and superseded id.
 */
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Loans;

/// <summary>An immutable event placed on a loan timeline.</summary>
/// <param name="SupersedesId">The event this one replaces.</param>
public sealed record LoanEvent(
    Guid Id,
    LoanEventKind Kind,
    DateOnly Date,
    LoanEventStatus Status = LoanEventStatus.Actual,
    decimal Amount = 0,
    decimal? NewAnnualRatePercent = null,
    RateResetMode? ResetMode = null,
    PrepaymentMode? PrepaymentMode = null,
    decimal Charges = 0,
    string? Note = null,
    Guid? SupersedesId = null)
{
    /// <summary>
    /// Disbursement and Repayment are the only factories that accept a status, which defaults to
    /// Actual as the record does.
    /// </summary>
    public static LoanEvent Disbursement(DateOnly date, decimal amount, LoanEventStatus status = LoanEventStatus.Actual, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.Disbursement, date, status, Amount: amount, Note: note);

    public static LoanEvent Repayment(DateOnly date, decimal amount, LoanEventStatus status = LoanEventStatus.Actual, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.Repayment, date, status, Amount: amount, Note: note);

    /// <summary>
    /// Amount stays 0, and a null mode is stored as null rather than resolved here.
    /// </summary>
    public static LoanEvent RateChange(DateOnly date, decimal newAnnualRatePercent, RateResetMode? mode = null, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.RateChange, date, NewAnnualRatePercent: newAnnualRatePercent, ResetMode: mode, Note: note);

    /// <summary>
    /// The enum is fully qualified so it is not read as the record's PrepaymentMode property.
    /// </summary>
    public static LoanEvent Prepayment(
        DateOnly date,
        decimal amount,
        PrepaymentMode mode = global::TeldaRex.Domain.Loans.PrepaymentMode.ReduceTenure,
        decimal charges = 0,
        string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.Prepayment, date, Amount: amount, PrepaymentMode: mode, Charges: charges, Note: note);

    /// <summary>
    /// Status is always Actual for fees.
    /// </summary>
    public static LoanEvent Fee(DateOnly date, decimal amount, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.Fee, date, Amount: amount, Note: note);

    /// <summary>
    /// Status is always Actual for adjustments.
    /// </summary>
    public static LoanEvent Adjustment(DateOnly date, decimal amount, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.Adjustment, date, Amount: amount, Note: note);

    /// <summary>
    /// Only the date and note are set, so Amount stays 0.
    /// </summary>
    public static LoanEvent EmiStart(DateOnly date, string? note = null)
        => new(Uuid7.NewId(), LoanEventKind.EmiStart, date, Note: note);
}
