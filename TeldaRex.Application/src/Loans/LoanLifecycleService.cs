using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>Input for recording a <see cref="LoanEventKind.RateChange"/>.</summary>
public sealed record RateChangeInput(
    DateOnly Date,
    decimal NewAnnualRatePercent,
    RateResetMode? Mode = null,
    string? Note = null);

/// <summary>A lifecycle event as returned for display/editing.</summary>
public sealed record LoanEventView(
    Guid Id,
    LoanEventKind Kind,
    DateOnly Date,
    LoanEventStatus Status,
    decimal Amount,
    decimal? NewAnnualRatePercent,
    RateResetMode? ResetMode,
    PrepaymentMode? PrepaymentMode,
    decimal Charges,
    string? Note,
    Guid? DemandId,
    string? DemandName,
    bool HasLedgerRows);

/// <summary>The next scheduled instalment of an active loan.</summary>
public sealed record NextInstalment(
    DateOnly DueDate,
    decimal Amount,
    RepaymentPhase Phase,
    decimal Interest,
    decimal Principal);
