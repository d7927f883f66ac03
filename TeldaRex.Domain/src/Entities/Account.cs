using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A bank account, card, wallet, or cash on hand.</summary>
public class Account : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// The household scope every ledger row is filtered by. It stays set even when MemberId is
    /// nulled.
    /// </summary>
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// Null once the member is deleted. Every ledger row stays household-scoped, so closing the rows
    /// and nulling the owner keeps history intact without inventing a household member called "Deleted".
    /// </summary>
    public Guid? MemberId { get; set; }
    /// <summary>The bank or platform — for the logo and the print page. Several accounts point at one institution.</summary>
    public Guid? InstitutionId { get; set; }

    /// <summary>
    /// The only required text field; the other descriptive fields may be absent.
    /// </summary>
    public required string Name { get; set; }
    public AccountType Type { get; set; }
    public AssetClass AssetClass { get; set; }

    public string? MaskedNumber { get; set; }
    /// <summary>
    /// Defaults to INR when nothing is set.
    /// </summary>
    public string Currency { get; set; } = "INR";
    /// <summary>
    /// The balance before any recorded transaction.
    /// </summary>
    public decimal OpeningBalance { get; set; }

    /// <summary>Credit cards only: the sanctioned borrowing limit.</summary>
    public decimal? CreditLimit { get; set; }

    /// <summary>Credit cards only: the day of month the bank cuts the statement.</summary>
    public int? StatementDayOfMonth { get; set; }

    /// <summary>Credit cards only: the day of month the bill is due.</summary>
    public int? PaymentDueDayOfMonth { get; set; }

    /// <summary>Annual rate, where known or estimated.</summary>
    public decimal? InterestRateApr { get; set; }

    /// <summary>
    /// Active by default. Keeping this as a flag, rather than deleting the row, preserves the
    /// history that refers to the account.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>A Material Symbols name, overriding the icon the sidebar would otherwise pick.</summary>
    public string? IconKey { get; set; }

    /// <summary>
    /// Navigation properties that follow MemberId and InstitutionId; each is null when its id is.
    /// </summary>
    public Member? Member { get; set; }
    public Institution? Institution { get; set; }
}
