using System;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Module 1 (Accounts). Card terms bundle: statement cycle, due date and APR.
/// Each field is optional.
/// </summary>
public sealed record CardTerms(
    int? StatementDayOfMonth = null,
    int? PaymentDueDayOfMonth = null,
    decimal? InterestRateApr = null)
{
    /// <summary>True when none of the three fields are set.</summary>
    public bool IsEmpty =>
        StatementDayOfMonth is null && PaymentDueDayOfMonth is null && InterestRateApr is null;

    /// <summary>
    /// Clamps the statement and due days to 1..31 and drops an APR outside
    /// (0, 100]. Absent fields stay absent.
    /// </summary>
    public CardTerms Normalized() =>
        new(
            StatementDayOfMonth     is { } s ? Math.Clamp(s, 1, 31) : null,
            PaymentDueDayOfMonth    is { } d ? Math.Clamp(d, 1, 31) : null,
            InterestRateApr         is { } a ? a > 0m && a <= 100m  ? a : null : null);
}
