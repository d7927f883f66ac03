using System;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Module 1 (Accounts). Read-model of a persisted account.
/// `MemberId`, `CreditLimit` and `Card` are optional and may be null.
/// </summary>
public sealed record AccountDetail(
    Guid Id,
    string Name,
    AccountType Type,
    AssetClass AssetClass,
    string MaskedNumber,
    decimal OpeningBalance,
    string Currency,
    int TransactionCount,
    Guid? MemberId = null,
    decimal? CreditLimit = null,
    CardTerms? Card = null);
