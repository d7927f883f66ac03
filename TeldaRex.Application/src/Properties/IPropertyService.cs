/*
 * Declares the operations on a household's property records: the property and its status,
 * valuations, payment plan, demands, cost lines and bills. Every member except PlanTemplate takes
 * a household id first. Members that act on an existing property then take that property's id,
 * while members that act on a demand, cost line or bill take that item's own id.
 */
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Properties;

public interface IPropertyService
{
    /// <summary>
    /// The current date comes from the caller rather than being read inside, so both the list and
    /// GetAsync work from whatever reference date the caller chooses.
    /// </summary>
    Task<IReadOnlyList<PropertySummary>> ListAsync(Guid householdId, DateOnly today, CancellationToken ct = default);
    Task<PropertyDetail> GetAsync(Guid householdId, Guid id, DateOnly today, CancellationToken ct = default);
    Task<Guid> AddAsync(Guid householdId, PropertyInput input, CancellationToken ct = default);
    Task UpdateAsync(Guid householdId, Guid id, PropertyInput input, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// possessionDate is nullable, so a status can be set without giving a date.
    /// </summary>
    Task SetStatusAsync(Guid householdId, Guid id, PropertyStatus status, DateOnly? possessionDate, CancellationToken ct = default);

    Task AddValuationAsync(Guid householdId, Guid id, decimal value, DateOnly asOf, CancellationToken ct = default);

    /// <summary>Replace the editor grid's materialised slots — milestones AND demands in one atomic save, the server's resulting plan in the answer — and record where the INR anchor resolved from. Remaining-demand recompute is not here: it's a pure projection at every read.</summary>
    Task<IReadOnlyList<PlanIssue>> SavePlanAsync(Guid householdId, Guid id, PaymentPlanInput input, CancellationToken ct = default);
    /// <summary>
    /// Takes only the plan kind, with no household or property id, so the milestone template it
    /// returns is not tied to any one property.
    /// </summary>
    Task<IReadOnlyList<MilestoneInput>> PlanTemplate(PaymentPlanKind kind);

    Task<Guid> AddDemandAsync(Guid householdId, Guid id, DemandInput input, CancellationToken ct = default);
    /// <summary>
    /// Updating or cancelling a demand, like the cost line and bill calls below, uses the item's
    /// own id alone, without the owning property's id.
    /// </summary>
    Task UpdateDemandAsync(Guid householdId, Guid demandId, DemandInput input, CancellationToken ct = default);
    Task CancelDemandAsync(Guid householdId, Guid demandId, CancellationToken ct = default);

    Task<Guid> AddCostLineAsync(Guid householdId, Guid id, CostLineInput input, CancellationToken ct = default);
    Task UpdateCostLineAsync(Guid householdId, Guid costLineId, CostLineInput input, CancellationToken ct = default);
    Task<bool> RemoveCostLineAsync(Guid householdId, Guid costLineId, CancellationToken ct = default);

    Task<Guid> AddBillAsync(Guid householdId, Guid id, PropertyBillInput input, CancellationToken ct = default);
    Task<bool> RemoveBillAsync(Guid householdId, Guid billId, CancellationToken ct = default);
}
