/*
 * Carries the input fields of a grant draft, with its vest drafts, as one immutable positional
 * record.
 */
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.StockPlans;

/// <summary>
/// Record equality compares Vests by list reference, not by the items it holds.
/// </summary>
public sealed record GrantDraft(Guid? Id, Guid? AccountId, string? NewAccountName, string Symbol, string? CompanyName, string GrantNumber, DateOnly GrantDate, DateOnly? AcceptedDate, decimal TotalUnits, string Currency, string? Notes, IReadOnlyList<VestDraft> Vests);
