/*
 * Immutable records hold due-dated items (demands, bills, instalments and vests), and
 * ReminderSources gathers them with insurance policies into one value that compares by content.
 */
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Notifications;

public sealed record DemandReminderSource(Guid DemandId, Guid PropertyId, string PropertyName, string Milestone, DateOnly DueDate, decimal Outstanding);

public sealed record BillReminderSource(Guid BillId, Guid PropertyId, string Description, DateOnly DueDate, decimal Amount);

/// <summary>
/// EmiStart and FirstEmi are nullable, so an instalment may carry neither value.
/// </summary>
public sealed record InstalmentReminderSource(Guid LoanId, string LoanName, string Label, DateOnly DueDate, decimal Amount, DateOnly? EmiStart, decimal? FirstEmi);

public sealed record VestReminderSource(Guid VestId, Guid GrantId, string Label, DateOnly VestDate, decimal Units);

public sealed record ReminderSources(
    IReadOnlyList<InsurancePolicy> Policies,
    IReadOnlyList<DemandReminderSource> Demands,
    IReadOnlyList<BillReminderSource> PropertyBills,
    IReadOnlyList<InstalmentReminderSource> Instalments,
    IReadOnlyList<VestReminderSource>? Vests = null)
{
    /// <summary>
    /// The three-list form passes an empty Instalments list but leaves Vests null through its
    /// default, so callers must handle a null Vests.
    /// </summary>
    public ReminderSources(IReadOnlyList<InsurancePolicy> policies,
        IReadOnlyList<DemandReminderSource> demands,
        IReadOnlyList<BillReminderSource> propertyBills) : this(policies, demands, propertyBills, []) { }
}
