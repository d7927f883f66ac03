/*
 * One posted statement row for an account, with a signed amount, a type, its description and a
 * hash of the normalized description. It holds the assigned category, the way that category was
 * set, and optional links to its statement import, a transfer group, a savings goal or a loan
 * event.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class Transaction : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid AccountId { get; set; }
    public DateOnly PostedDate { get; set; }
    public DateOnly? ValueDate { get; set; }
    public decimal Amount { get; set; } // signed
    public TransactionType Type { get; set; }
    public required string Description { get; set; }
    public required string NormalizedDescriptionHash { get; set; }
    public int OccurrenceIndex { get; set; } // disambiguates identical rows within an import
    public decimal? BalanceAfter { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// Starts at None; once CategoryId is set, this tells whether a rule, history, AI, keyword
    /// fallback or the user chose it.
    /// </summary>
    public CategorySource CategorySource { get; set; } = CategorySource.None;
    public string? MerchantKey { get; set; }
    public Guid? StatementImportId { get; set; }
    public Guid? TransferGroupId { get; set; }
    public Guid? SavingsGoalId { get; set; }
    public Guid? LoanEventId { get; set; }
    public string? Notes { get; set; }

    public Account? Account { get; set; }
    public Category? Category { get; set; }
}
