using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// Give a transaction its own category, or apply it to the transactions that match it.
///
/// This deliberately does not touch <see cref="Transaction.Amount"/>; only the category changes.
///
/// Scoping follows the one question that actually separates these merchants: does every charge carry the
/// same label (exact match — <c>UBER PENDING</c> fifteen times) or do only some (merchant scope)?
/// </summary>
public sealed class CategoryEditService(ITeldaRexDbContext db) : ICategoryEditService
{
    // Five is enough to recognise the group ("UBER PENDING", "PYMTSVC*UBER PENDING") without bloating
    // the reply; the count carries the scale.
    private const int SampleCount = 5;

    public async Task<CategoryEditPreview?> PreviewAsync(Guid transactionId, CancellationToken ct = default)
    {
        var tx = await db.Transactions.FirstOrDefaultAsync(t => t.Id == transactionId, ct);
        if (tx is null) return null;

        // Older rows may lack a stored merchant key, so it is derived from the description the
        // same way ApplyAsync does.
        var merchant = tx.MerchantKey ?? MerchantKey.From(tx.Description);

        // Count and the manual subset from the same query, or the warning and the number drift apart.
        var exact = await ReachAsync(tx.HouseholdId, tx.Id, q => q.Where(t => t.NormalizedDescriptionHash == tx.NormalizedDescriptionHash), ct);
        // Both counts exclude the transaction itself; the preview reports only the other charges
        // an apply would reach.
        var bySpecificMerchant = await ReachAsync(tx.HouseholdId, tx.Id, q => q.Where(t => t.MerchantKey == merchant), ct);

        return new CategoryEditPreview(tx.Description, merchant, exact, bySpecificMerchant);
    }

    public async Task<CategoryEditResult> ApplyAsync(Guid householdId, Guid transactionId, Guid? categoryId, CategoryMatchScope scope, CancellationToken ct = default)
    {
        var tx = await db.Transactions.FirstOrDefaultAsync(t => t.Id == transactionId && t.HouseholdId == householdId, ct)
                 ?? throw new InvalidOperationException($"Transaction {transactionId} not found.");
        if (categoryId is { } cid && !await db.Categories.AnyAsync(c => c.Id == cid && c.HouseholdId == householdId, ct))
            throw new InvalidOperationException($"Category {cid} not found.");

        tx.CategoryId = categoryId;
        // Clearing the category marks the row Uncategorized rather than Manual, so it can still be
        // picked up by a later bulk edit.
        tx.CategorySource = categoryId is null ? CategorySource.None : CategorySource.Manual;
        // Set before the match key is chosen, since merchant scope matches on this stored value.
        tx.MerchantKey ??= MerchantKey.From(tx.Description);

        if (scope == CategoryMatchScope.OnlyThis)
        {
            await db.SaveChangesAsync(ct);
            return new CategoryEditResult(Updated: 1, SkippedManual: 0, RuleSaved: false);
        }

        // Match and store with the same shape — recomputing the hash at read time instead would force
        // every past transaction onto a new normalisation in order to find the old ones.
        var matchKey = scope == CategoryMatchScope.ExactDescription
            ? TransactionDeduplicator.NormalizeDescription(tx.Description)
            : tx.MerchantKey;

        // The edited transaction is excluded here and counted separately as the leading 1 in
        // Updated.
        var siblings = await Matching(db.Transactions, tx.HouseholdId, tx.Id, scope, tx, matchKey).ToListAsync(ct);
        var skipped = 0;

        // Transactions the user already corrected by hand are left alone; a blanket edit must not
        // re-decide them.
        foreach (var other in siblings)
        {
            if (other.CategorySource == CategorySource.Manual) { skipped++; continue; }

            other.CategoryId = categoryId;
            // Siblings are marked Rule, not Manual, so a later bulk edit can still change them,
            // while the transaction the user picked stays Manual.
            other.CategorySource = categoryId is null ? CategorySource.None : CategorySource.Rule;
        }

        // The rule is staged before the single save, so sibling updates and the rule are written
        // together.
        var ruleSaved = await SaveRuleAsync(tx, categoryId, scope, matchKey, ct);
        await db.SaveChangesAsync(ct);

        return new CategoryEditResult(
            Updated: 1 + siblings.Count - skipped,
            SkippedManual: skipped,
            RuleSaved: ruleSaved);
    }

    /// <summary>
    /// Persist the rule so the next import of this merchant lands correctly without asking.
    /// A stale rule is cleared even when there is no new rule to save.
    /// </summary>
    private async Task<bool> SaveRuleAsync(Transaction tx, Guid? categoryId, CategoryMatchScope scope, string matchKey, CancellationToken ct)
    {
        // A rule is keyed by household, scope and match key; the same key under another scope is a
        // separate rule.
        var existing = await db.CategoryRules
            .FirstOrDefaultAsync(r => r.HouseholdId == tx.HouseholdId && r.Scope == scope && r.MatchKey == matchKey, ct);

        if (categoryId is not { } categoryGuid)
        {
            // "No category" stays a correction, not a rule.
            if (existing is not null) db.CategoryRules.Remove(existing);
            return false;
        }

        if (existing is not null)
        {
            // Updating in place keeps one rule per key instead of piling up duplicates.
            existing.CategoryId = categoryGuid;
            existing.SampleDescription = tx.Description;
        }
        else
        {
            db.CategoryRules.Add(new CategoryRule
            {
                HouseholdId = tx.HouseholdId,
                Scope = scope,
                MatchKey = matchKey,
                CategoryId = categoryGuid,
                SampleDescription = tx.Description,
            });
        }

        return true;
    }

    private static IQueryable<Transaction> Matching(
        IQueryable<Transaction> source, Guid householdId, Guid excludeId,
        CategoryMatchScope scope, Transaction tx, string? matchKey)
    {
        // Household filter comes first so a bulk edit never reaches another household's rows.
        var query = source.Where(t => t.HouseholdId == householdId && t.Id != excludeId);
        return scope == CategoryMatchScope.ExactDescription
            ? query.Where(t => t.NormalizedDescriptionHash == tx.NormalizedDescriptionHash)
            : query.Where(t => t.MerchantKey == matchKey);
    }

    private async Task<ScopeReach> ReachAsync(
        Guid householdId, Guid excludeId,
        Func<IQueryable<Transaction>, IQueryable<Transaction>> restrict, CancellationToken ct)
    {
        var query = restrict(db.Transactions.Where(t => t.HouseholdId == householdId && t.Id != excludeId));

        var count = await query.CountAsync(ct);
        // Counts are taken on the same filtered query as the total, so ManualCount never exceeds
        // Count.
        var manual = await query.CountAsync(t => t.CategorySource == CategorySource.Manual, ct);
        // Newest first, so the samples show the labels currently being imported.
        var samples = await query.OrderByDescending(t => t.PostedDate)
            .Select(t => t.Description)
            .Take(SampleCount)
            .ToListAsync(ct);

        return new ScopeReach(count, manual, samples);
    }
}

public sealed record CategoryEditPreview(
    string Description,
    string? MerchantKey,
    ScopeReach Exact,
    ScopeReach Merchant);

public sealed record ScopeReach(int Count, int ManualCount, IReadOnlyList<string> Samples);

public sealed record CategoryEditResult(int Updated, int SkippedManual, bool RuleSaved);
