using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// The recurring-charge overview: runs <see cref="SubscriptionDetector"/> over the household's
/// real expenses (any account except Credit Card Sweep) and lays the member's
/// <see cref="SubscriptionOverride"/>s over the result — renames stick, retired merchants are
/// hidden, nothing else is touched. The overview is computed on demand: it always reflects the
/// current transactions, and a mistake uploaded next month is merchant cleanup's job, not this
/// service's.
/// </summary>
public sealed class SubscriptionService(ITeldaRexDbContext db) : ISubscriptionService
{
    /// A year plus the test charges is a bill a month, and most plans bill annually — two and a
    /// half years of reading is what makes roughly-annual plans detectable before the renewal
    /// itself passes.
    private const int MonthsRead = 30;

    public async Task<SubscriptionOverview> GetAsync(
        Guid householdId, DateOnly? today = null, CancellationToken ct = default)
    {
        // Passing today pins the window and the detector's reference date, so results can be
        // reproduced.
        var now = today ?? DateOnly.FromDateTime(DateTime.Today);
        // With a today of 2025-03-15, reading starts at 2022-09-15. Both ends of the window are
        // inclusive.
        var since = now.AddMonths(-MonthsRead);

        var rows = await (
            from t in db.Transactions
            join a in db.Accounts on t.AccountId equals a.Id
            where t.HouseholdId == householdId
                && t.PostedDate >= since && t.PostedDate <= now
                && t.Amount < 0
                && t.Type != TransactionType.Transfer
                && a.Type != AccountType.CreditCardSweep
            orderby t.PostedDate
            select new
            {
                // The category icon falls back to the parent's icon when the category has none.
                t.MerchantKey, t.Description, t.PostedDate, t.Amount,
                Account = a.Name,
                Category = t.Category == null ? null : t.Category.Name,
                Parent = t.Category == null || t.Category.Parent == null ? null : t.Category.Parent.Name,
                Icon = t.Category == null
                    ? null
                    : t.Category.IconKey ?? (t.Category.Parent == null ? null : t.Category.Parent.IconKey),
            })
            .ToListAsync(ct);

        // Charges without a merchant key are grouped by a key built from their description, so the
        // detector never sees a blank key. Amounts are negated, so a -12.99 expense becomes a
        // 12.99 charge.
        var charges = rows.Select(r => new SubscriptionCharge(
            string.IsNullOrWhiteSpace(r.MerchantKey) ? MerchantKey.From(r.Description) : r.MerchantKey,
            r.PostedDate, -r.Amount, r.Category, r.Parent, r.Icon, r.Account));

        var overrides = await db.SubscriptionOverrides
            .Where(o => o.HouseholdId == householdId)
            .ToDictionaryAsync(o => o.MerchantKey, ct);

        var detected = SubscriptionDetector.Detect(charges, now)
            .Select(s => overrides.TryGetValue(s.MerchantKey, out var o)
                ? s with { Name = o.Name ?? s.Name, IsRenamed = o.Name is not null, IsHidden = o.IsHidden }
                : s)
            .ToList();

        return new SubscriptionOverview(now, detected);
    }

    public async Task HideAsync(Guid householdId, string merchantKey, CancellationToken ct = default)
        => await ChangeAsync(householdId, merchantKey, o => o.IsHidden = true, ct);

    public async Task RestoreAsync(Guid householdId, string merchantKey, CancellationToken ct = default)
        => await ChangeAsync(householdId, merchantKey, o => o.IsHidden = false, ct);

    /// <summary>
    /// A blank or whitespace name clears the rename, and any other name is stored trimmed.
    /// </summary>
    public async Task RenameAsync(Guid householdId, string merchantKey, string name, CancellationToken ct = default)
        => await ChangeAsync(householdId, merchantKey, o => o.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(), ct);

    /// Applies <paramref name="change"/> to the merchant's override — the row is created the
    /// first time a choice needs remembering, and deleted again once it no longer holds one, so
    /// the table stays the list of *exceptions* rather than of everything ever touched.
    private async Task ChangeAsync(
        Guid householdId, string merchantKey, Action<SubscriptionOverride> change, CancellationToken ct)
    {
        var row = await db.SubscriptionOverrides
            .FirstOrDefaultAsync(o => o.HouseholdId == householdId && o.MerchantKey == merchantKey, ct);
        var isNew = row is null;
        row ??= new SubscriptionOverride { HouseholdId = householdId, MerchantKey = merchantKey };
        change(row);

        // A row is worth keeping only while it differs from the default: hidden, or carrying a
        // name. Restoring an unrenamed merchant, or renaming one to blank while visible, leaves
        // nothing to remember.
        var holdsAnything = row.IsHidden || row.Name is not null;
        // A new row that holds nothing is never added, so a restore or blank rename on an
        // untouched merchant writes no row. SaveChanges still runs and has nothing to save.
        if (isNew && holdsAnything) db.SubscriptionOverrides.Add(row);
        else if (!isNew && !holdsAnything) db.SubscriptionOverrides.Remove(row);

        await db.SaveChangesAsync(ct);
    }
}
