/*
 * Declares the billing cycles a recurring charge can have, and the contract for reading a
 * household's subscription overview and for hiding, restoring or renaming its entries, each picked
 * out by merchant key.
 */
namespace TeldaRex.Application.Budgeting;

/// <summary>How often a recurring charge is billed.</summary>
public enum BillingCycle
{
    Weekly,
    Monthly,
    Quarterly,
    HalfYearly,
    Yearly,
}

public interface ISubscriptionService
{
    Task<SubscriptionOverview> GetAsync(Guid householdId, DateOnly? today = null, CancellationToken ct = default);
    Task HideAsync(Guid householdId, string merchantKey, CancellationToken ct = default);
    Task RestoreAsync(Guid householdId, string merchantKey, CancellationToken ct = default);
    Task RenameAsync(Guid householdId, string merchantKey, string name, CancellationToken ct = default);
}
