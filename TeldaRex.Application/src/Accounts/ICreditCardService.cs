namespace TeldaRex.Application.Accounts;

/// <summary>
/// A credit card's detail page: exposure, the current cycle, the spend since the last
/// repayment and the billing cycle. Read-only; the terms it reads are recorded by
/// <see cref="IAccountService"/> (<c>CreateAsync</c> / <c>UpdateAsync</c>).
/// </summary>
public interface ICreditCardService
{
    /// <summary>Requires a card of the household.</summary>
    Task<CreditCardDetail> GetAsync(Guid householdId, Guid accountId, CancellationToken ct = default);
}
