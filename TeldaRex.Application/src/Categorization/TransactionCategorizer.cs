using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// Resolves a category for each transaction description through a cascade,
/// highest confidence first: (0) a manual rule on the normalized description
/// or on the merchant key; (1) history on the merchant key, preferring
/// transactions the user confirmed; (2) the AI, given the household's
/// categories and its categorised merchants as examples; (3) a keyword
/// dictionary of well-known merchants as the last resort. Each tier only sees
/// what the ones above it left unmatched. Read-only. Every tier looks only at
/// this household; the AI tier is advisory and its suggestions are filtered
/// to the household's own names. The AI tier runs only when it is enabled.
/// </summary>
public sealed class TransactionCategorizer : ITransactionCategorizer
{
    private readonly ITeldaRexDbContext db;
    private readonly IAiCategorizer ai;

    // How many categorised merchants to offer the model as worked examples.
    private const int ExemplarLimit = 200;

    public TransactionCategorizer(ITeldaRexDbContext db, IAiCategorizer ai)
    {
        this.db = db;
        this.ai = ai;
    }

    public async Task<IReadOnlyDictionary<string, CategorySuggestion>> SuggestAsync(
        Guid householdId, IReadOnlyList<string> descriptions, CancellationToken ct = default)
    {
        // Keys are the caller's exact descriptions, compared ordinally, so two descriptions that
        // differ only in case or spacing each get their own entry.
        var found = new Dictionary<string, CategorySuggestion>(StringComparer.Ordinal);
        if (descriptions.Count == 0) return found;

        var cats = await db.Categories.Where(c => c.HouseholdId == householdId)
            .Select(c => new { c.Id, c.Name }).ToListAsync(ct);
        // With no categories in the household nothing is returned, not even rule or history
        // matches.
        if (cats.Count == 0) return found;
        // Names that differ only in case collapse to the first id seen. Model and keyword answers
        // are matched by name ignoring case, so "groceries" finds "Groceries".
        var idByName = cats.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Blank descriptions are dropped and never appear in the result, and repeated descriptions
        // are resolved once.
        var pending = descriptions
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.Ordinal)
            .Select(d => new Pending(d, TransactionDeduplicator.NormalizeDescription(d), MerchantKey.From(d)))
            .ToList();
        if (pending.Count == 0) return found;

        // Tier 0. A category the user set for a description or merchant always
        // lands, ahead of history and of the model.
        var merchantKeys = pending.Select(d => d.Merchant).Distinct(StringComparer.Ordinal).ToList();
        var normalized = pending.Select(d => d.Normalized).Distinct(StringComparer.Ordinal).ToList();
        var rules = await db.CategoryRules
            .Where(r => r.HouseholdId == householdId
                        && (merchantKeys.Contains(r.MatchKey) || normalized.Contains(r.MatchKey)))
            .Select(r => new { r.Scope, r.MatchKey, r.CategoryId })
            .ToListAsync(ct);
        // ToDictionary throws if two rules in the same scope share a MatchKey.
        var normalizedRules = rules.Where(r => r.Scope == CategoryMatchScope.ExactDescription)
            .ToDictionary(r => r.MatchKey, r => r.CategoryId, StringComparer.Ordinal);
        var merchantRules = rules.Where(r => r.Scope == CategoryMatchScope.Merchant)
            .ToDictionary(r => r.MatchKey, r => r.CategoryId, StringComparer.Ordinal);
        // Description rules run before merchant rules, so an exact-description rule beats a
        // broader merchant rule for the same transaction.
        pending = Assign(pending, found, u => normalizedRules.TryGetValue(u.Normalized, out var id) ? id : null,
            CategorySource.Rule);
        pending = Assign(pending, found, u => merchantRules.TryGetValue(u.Merchant, out var id) ? id : null,
            CategorySource.Rule);
        if (pending.Count == 0) return found;

        // Tier 1.
        var history = await LoadHistoryAsync(householdId, pending.Select(u => u.Merchant).Distinct(StringComparer.Ordinal).ToList(), ct);
        // Only merchants that no rule claimed are looked up, and a merchant with no categorised
        // past stays pending.
        pending = Assign(pending, found, u => history.TryGetValue(u.Merchant, out var id) ? (Guid?)id : null,
            CategorySource.History);
        if (pending.Count == 0) return found;

        // Tier 2, then Tier 3. The model's answer only lands when it names one
        // of this household's categories; anything it cannot place, or a call
        // that throws, hands its descriptions to the keyword tier instead of
        // landing nowhere.
        if (ai.IsEnabled)
        {
            // The model is asked per merchant rather than per description, so descriptions sharing
            // a merchant key all get its one answer.
            var merchants = pending.Select(u => u.Merchant).Distinct(StringComparer.Ordinal).ToList();
            try
            {
                // Loading the examples sits inside the try, so a failure there also falls through
                // to the keyword tier.
                var examples = await LoadExemplarsAsync(householdId, ct);
                var verdicts = await ai.CategorizeAsync(merchants, cats.Select(c => c.Name).ToList(), examples, ct);
                pending = Assign(pending, found, u =>
                    verdicts.TryGetValue(u.Merchant, out var name) && idByName.TryGetValue(name, out var id) ? (Guid?)id : null,
                    CategorySource.Ai);
            }
            catch
            {
                // Advisory: a provider fault never breaks the import; the
                // keyword tier still has a chance to name these.
            }
        }
        // Descriptions the model could not place, or names outside this household's categories,
        // stay pending here.
        if (pending.Count == 0) return found;

        // Whatever the keyword tier cannot name is left out of the result, so callers must treat a
        // missing key as "no suggestion".
        Assign(pending, found, u => KeywordCategoryRules.Match(u.Merchant) is { } name && idByName.TryGetValue(name, out var id) ? (Guid?)id : null,
            CategorySource.Keyword);
        return found;
    }

    private sealed record Pending(string Description, string Normalized, string Merchant);

    /// <summary>
    /// Resolves each outstanding description through a tier's lookup and
    /// returns whatever it did not name, for the next tier to look at.
    /// </summary>
    private static List<Pending> Assign(List<Pending> pending, Dictionary<string, CategorySuggestion> into,
        Func<Pending, Guid?> resolve, CategorySource source)
    {
        var stillPending = new List<Pending>();
        foreach (var u in pending)
        {
            // Each tier sees only what earlier tiers left, so a later tier never overwrites an
            // earlier one's suggestion.
            if (resolve(u) is { } id) into[u.Description] = new CategorySuggestion(id, source);
            else stillPending.Add(u);
        }
        return stillPending;
    }

    /// <summary>
    /// One example per merchant from the household's categorised transactions,
    /// those the user confirmed first and then the most recent. Only those
    /// whose category still exists, so every example names a real one.
    /// </summary>
    private async Task<IReadOnlyList<CategorizedMerchant>> LoadExemplarsAsync(Guid householdId, CancellationToken ct)
    {
        // Unlike history, rows with CategorySource.None are excluded, so every example reflects a
        // categorisation the app actually made.
        var rows = await db.Transactions
            .Where(t => t.HouseholdId == householdId && t.CategoryId != null && t.MerchantKey != null
                        && t.CategorySource != CategorySource.None)
            .Select(t => new { Merchant = t.MerchantKey, CategoryId = t.CategoryId!.Value, t.CategorySource, t.PostedDate })
            .ToListAsync(ct);
        if (rows.Count == 0) return Array.Empty<CategorizedMerchant>();

        // Examples whose category no longer exists are dropped after the cut to ExemplarLimit, so
        // fewer than 200 examples can be returned.
        var names = await db.Categories.Where(c => c.HouseholdId == householdId)
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Each merchant once, under its latest confirmed category when it has
        // one; confirmed merchants first, then the most recent.
        return
        [
            .. rows.GroupBy(r => r.Merchant, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(r => r.CategorySource == CategorySource.Manual).ThenByDescending(r => r.PostedDate).First())
                .OrderByDescending(r => r.CategorySource == CategorySource.Manual)
                .ThenByDescending(r => r.PostedDate)
                .Take(ExemplarLimit)
                .Where(r => names.ContainsKey(r.CategoryId))
                .Select(r => new CategorizedMerchant(r.Merchant, names[r.CategoryId]))
        ];
    }

    /// <summary>
    /// Each merchant's dominant category in this household, per transaction
    /// rather than per merchant: a supermarket that serves three categories
    /// gets whichever one it is most often kept under. What the user
    /// confirmed outranks what was only suggested.
    /// </summary>
    private async Task<Dictionary<string, Guid>> LoadHistoryAsync(Guid householdId, IReadOnlyList<string> merchantKeys,
        CancellationToken ct)
    {
        // Every categorised row counts here, whatever its source, and the grouping runs in memory
        // after loading.
        var rows = await db.Transactions
            .Where(t => t.HouseholdId == householdId && t.CategoryId != null && t.MerchantKey != null
                        && merchantKeys.Contains(t.MerchantKey))
            .Select(t => new { Merchant = t.MerchantKey, CategoryId = t.CategoryId!.Value, t.CategorySource })
            .ToListAsync(ct);

        return rows.GroupBy(r => r.Merchant, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g =>
            {
                // Confirmed rows, when a merchant has any, replace the suggested ones entirely.
                // For example, five suggested Groceries rows and one manual Household row give
                // Household.
                var confirmed = g.Where(r => r.CategorySource == CategorySource.Manual).ToList();
                // On a tie in counts, the category whose rows were met first wins, so the result
                // depends on the order the rows were loaded.
                return (confirmed.Count > 0 ? confirmed : g.ToList())
                    .GroupBy(r => r.CategoryId)
                    .OrderByDescending(x => x.Count())
                    .First().Key;
            }, StringComparer.Ordinal);
    }
}
