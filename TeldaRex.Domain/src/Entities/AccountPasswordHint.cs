using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// How one account's statement opens, so the reader password is a record rather than something typed
/// freehand on every import. Person-scoped — passwords do not cross household members — and the derived
/// password itself is never stored: only the bank's recipe and the household's own party fields. A card
/// and a savings account at the same bank are two rows, because the recipe is printed per statement.
/// </summary>
public class AccountPasswordHint : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Scopes the hint to one household, in the same way as accounts.
    /// </summary>
    public Guid HouseholdId { get; set; }

    /// <summary>The member whose statements this hint opens.</summary>
    public Guid? MemberId { get; set; }

    /// <summary>Null when the hint is not yet tied to an account.</summary>
    public Guid? AccountId { get; set; }

    public required string Label { get; set; }
    public BankProfile Bank { get; set; }
    public StatementKind Kind { get; set; }

    /// <summary>
    /// The party fields a bank's recipe may draw on. Each is optional because recipes differ by
    /// bank and statement kind.
    /// </summary>
    public string? AccountNumber { get; set; }
    public string? CustomerId { get; set; }
    public string? CardLast4 { get; set; }

    /// <summary>Narrows which statements this hint answers.</summary>
    public List<string> SenderMatches { get; set; } = [];

    /// <summary>
    /// Navigation properties for MemberId and AccountId; both may be null.
    /// </summary>
    public Member? Member { get; set; }
    public Account? Account { get; set; }
}
