/*
 * Holds one account's display fields, including a remaining-credit figure worked out from the
 * credit limit and the amount used.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

public sealed record AccountSummary(Guid Id, string Name, AccountType Type, AssetClass AssetClass,
    string MaskedNumber, decimal? LatestValue = null, string Currency = "INR",
    decimal CashBalance = 0m, Guid? MemberId = null, string? HolderName = null,
    string? InstitutionName = null, decimal? CreditLimit = null, decimal CreditUsed = 0m,
    IReadOnlyList<decimal> Trend = null!)
{
    /// <summary>
    /// Null when there is no limit, and never below zero: a limit of 50000 with 62000 used gives 0.
    /// </summary>
    public decimal? CreditAvailable => CreditLimit is { } limit ? Math.Max(0m, limit - CreditUsed) : null;
}
