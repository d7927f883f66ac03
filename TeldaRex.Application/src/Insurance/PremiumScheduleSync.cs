namespace TeldaRex.Application.Insurance;

using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

/// <summary>
/// Keeps a policy's open premium bill matched to what the policy says now.
/// </summary>
public sealed class PremiumScheduleSync : IPremiumScheduleSync
{
    /// <summary>The parent category premiums are filed under.</summary>
    public const string CategoryName = "Insurance";

    private readonly ITeldaRexDbContext _db;
    private readonly ITransactionService _transactions;

    public PremiumScheduleSync(ITeldaRexDbContext db, ITransactionService transactions)
    {
        _db = db;
        _transactions = transactions;
    }

    /// <summary>
    /// Brings <paramref name="policy"/>'s scheduled bill into line with the policy as it
    /// stands. Idempotent: it creates the bill when there is something to owe, edits it in
    /// place when the due date or amount moved, and removes it when there is not.
    /// </summary>
    /// <remarks>
    /// Changes are staged on the context; saving them is left to the caller.
    /// </remarks>
    public async Task SyncAsync(InsurancePolicy policy, CancellationToken ct = default)
    {
        // Ordered by due date so the earliest active bill is the one kept and edited, and any
        // later ones are removed.
        var open = await _db.ScheduledTransactions
                .Where(s => s.InsurancePolicyId == policy.Id && s.Status == ScheduledTransactionStatus.Pending)
                .OrderBy(s => s.DueDate)
                .ToListAsync(ct);

        // When nothing is owed, every open bill is dropped, including when the paying account was
        // cleared or the policy lapsed.
        if (!WantsBill(policy))
        {
            _db.ScheduledTransactions.RemoveRange(open);
            return;
        }

        var bill = open.FirstOrDefault();
        foreach (var extra in open.Skip(1))
        {
            // Two active bills for one policy would double-post.
            _db.ScheduledTransactions.Remove(extra);
        }

        var category = await EnsureCategoryAsync(policy.HouseholdId, policy.Category, ct);
        var description = Describe(policy);

        if (bill is null)
        {
            // The null-forgiving reads are sound because WantsBill has just confirmed
            // PayingAccountId and NextPremiumDueDate are set.
            _db.ScheduledTransactions.Add(new ScheduledTransaction
            {
                HouseholdId = policy.HouseholdId,
                AccountId = policy.PayingAccountId!.Value,
                CategoryId = category,
                DueDate = policy.NextPremiumDueDate!.Value,

                // A premium is money the household pays out, recorded negative.
                Amount = -policy.PremiumAmount,

                Description = description,
                Frequency = Frequency(policy.PremiumFrequency),
                Status = ScheduledTransactionStatus.Pending,
                InsurancePolicyId = policy.Id,
            });
            return;
        }

        bill.AccountId = policy.PayingAccountId!.Value;
        // A category already on the bill is kept, so a user's reclassification survives a later
        // sync. Only a bill with no category takes the default.
        bill.CategoryId = bill.CategoryId ?? category;
        bill.DueDate = policy.NextPremiumDueDate!.Value;
        bill.Amount = -policy.PremiumAmount;
        bill.Description = description;
        bill.Frequency = Frequency(policy.PremiumFrequency);
    }

    /// <summary>True when the policy still owes a real premium from a nominated account.</summary>
    public static bool WantsBill(InsurancePolicy policy)
        => policy.Status == PolicyStatus.Active
            && policy.PayingAccountId is not null
            && policy.PremiumAmount > 0m
            && policy.NextPremiumDueDate is { } due
            && PremiumSchedule.Owes(policy, due);

    /// <summary>
    /// Frequencies without their own mapping, including the one-off premium, become a single bill,
    /// in step with StepMonths returning null.
    /// </summary>
    public static ScheduleFrequency Frequency(PremiumFrequency frequency) => frequency switch
    {
        PremiumFrequency.Monthly => ScheduleFrequency.Monthly,
        PremiumFrequency.Quarterly => ScheduleFrequency.Quarterly,
        PremiumFrequency.HalfYearly => ScheduleFrequency.HalfYearly,
        PremiumFrequency.Yearly => ScheduleFrequency.Yearly,

        // A one-off premium is a single bill.
        _ => ScheduleFrequency.OneOff,
    };

    private static string Describe(InsurancePolicy policy)
    {
        var insurer = policy.Institution?.DisplayName;
        // When no insurer name is present the separator is left out, for example "Term Plan
        // premium" rather than " · Term Plan premium".
        return string.IsNullOrEmpty(insurer)
            ? $"{policy.PlanName} premium"
            : $"{insurer} · {policy.PlanName} premium";
    }

    /// <summary>
    /// The spending category a premium falls under, creating the parent on first use.
    /// </summary>
    /// <returns>
    /// The matching subcategory under <see cref="CategoryName"/> when one exists,
    /// otherwise <see cref="CategoryName"/> itself.
    /// </returns>
    private async Task<Guid> EnsureCategoryAsync(
        Guid householdId, InsuranceCategory category, CancellationToken ct)
    {
        var all = await _transactions.ListCategoriesAsync(householdId, ct);

        // Insurance is matched as a top-level category, ignoring case, so a child category that
        // happens to be named Insurance is not taken for the parent.
        var parent = all.FirstOrDefault(c =>
            c.ParentId is null
            && string.Equals(c.Name, CategoryName, StringComparison.OrdinalIgnoreCase));

        var leaf = parent is null
            ? null
            : all.FirstOrDefault(c =>
                c.ParentId == parent.Id
                && string.Equals(c.Name, PremiumSchedule.BudgetCategory(category), StringComparison.OrdinalIgnoreCase));

        if (leaf is not null)
        {
            return leaf.Id;
        }

        // Only the parent is ever created. A missing subcategory falls back to the parent rather
        // than being added.
        return parent?.Id
            ?? await _transactions.AddCategoryAsync(
                householdId, CategoryName, "shield", CategoryKind.Expense, ct);
    }
}
