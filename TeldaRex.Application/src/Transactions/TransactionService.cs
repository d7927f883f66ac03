using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

public sealed class TransactionService(ITeldaRexDbContext db) : ITransactionService
{
    /// <summary>Seeds the standard category tree (name + icon + sub-categories) the first time a
    /// household's categories are needed. A category whose name already exists is reused rather than
    /// added a second time.</summary>
    public async Task EnsureDefaultCategoriesAsync(Guid householdId, CancellationToken ct = default)
    {
        var existing = await db.Categories
            .Where(c => c.HouseholdId == householdId)
            .ToListAsync(ct);

        // A household that already has categories keeps them as-is — the standard set is a fresh-start
        // seed, not something that re-materialises when a category is deleted or merged away.
        if (existing.Any()) return;

        // Names are unique per household (case-insensitive), so reuse any that already exist rather
        // than adding a duplicate.
        var byName = existing.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var d in DefaultCategories.Tree)
        {
            var top = Upsert(d.Name, d.Icon, d.Kind, d.Necessity, parent: null);

            foreach (var s in d.Subs)
                Upsert(s.Name, icon: null, d.Kind, s.Necessity, parent: top);
        }

        await db.SaveChangesAsync(ct);

        Category Upsert(string name, string? icon, CategoryKind kind, CategoryNecessity? necessity, Category? parent)
        {
            if (byName.TryGetValue(name, out var found))
            {
                // An existing top-level category without sub-categories of its own moves under the parent.
                // Assign the navigation, not just the id, since the parent may not be saved yet.
                if (parent is not null && found.ParentId is null &&
                    !existing.Any(c => c.ParentId == found.Id))
                {
                    found.Parent = parent;
                    found.Kind = parent.Kind;        // a sub always shares its parent's shape
                }

                // Don't overwrite a necessity the user set by hand — only fill in one that's missing.
                found.Necessity ??= necessity;

                return found;
            }

            var c = new Category
            {
                HouseholdId = householdId,
                Name = name,
                IconKey = icon,
                Kind = kind,
                Necessity = necessity,
                Parent = parent
            };

            db.Categories.Add(c);
            byName[name] = c;
            return c;
        }
    }

    /// <summary>The household's categories, ordered by kind then name. A sub-category without a
    /// necessity of its own inherits its parent's as the effective one.</summary>
    public async Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(Guid householdId, CancellationToken ct = default)
        => await db.Categories
            .Where(c => c.HouseholdId == householdId)
            .OrderBy(c => c.Kind)
            .ThenBy(c => c.Name)
            .Select(c => new CategoryDto(c.Id, c.Name, c.IconKey, c.Kind, c.ParentId, c.Necessity,
                c.Necessity ?? (c.Parent != null ? c.Parent.Necessity : null)))
            .ToListAsync(ct);

    /// <summary>The household's transactions, newest first — every filter is optional and they combine.
    /// <paramref name="take"/> caps the page size; from/to bound the date range. A category without an
    /// icon of its own shows its parent's.</summary>
    public async Task<IReadOnlyList<TransactionListItem>> ListAsync(
        Guid householdId,
        Guid? accountId = null,
        Guid? categoryId = null,
        int take = 500,
        DateOnly? from = null,
        DateOnly? to = null,
        CancellationToken ct = default)
    {
        var q = db.Transactions.Where(t => t.HouseholdId == householdId);

        if (accountId.HasValue)  { var aid = accountId.Value;  q = q.Where(t => t.AccountId == aid); }
        if (categoryId.HasValue) { var cid = categoryId.Value; q = q.Where(t => t.CategoryId == cid); }
        if (from is { } fromDate) q = q.Where(t => t.PostedDate >= fromDate);
        if (to is { } toDate) q = q.Where(t => t.PostedDate <= toDate);

        var page = q.OrderByDescending(t => t.PostedDate).ThenByDescending(t => t.Id).Take(take);
        return await page
            .Join(db.Accounts, t => t.AccountId, a => a.Id, (t, a) => new { t, AccountName = a.Name })
            .GroupJoin(db.Categories, x => x.t.CategoryId, c => (Guid?)c.Id, (x, cs) => new { x.t, x.AccountName, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, c) => new TransactionListItem(
                x.t.Id, x.t.PostedDate, x.t.AccountId, x.AccountName, x.t.Description, x.t.Amount,
                c != null ? (Guid?)c.Id : null,
                c != null ? c.Name : null,
                c != null ? c.IconKey ?? (c.Parent != null ? c.Parent.IconKey : null) : null,
                x.t.SavingsGoalId,
                x.t.SavingsGoalId == null
                    ? null
                    : db.SavingsGoals
                        .Where(g => g.Id == x.t.SavingsGoalId)
                        .Select(g => g.Name)
                        .FirstOrDefault()))
            .ToListAsync(ct);
    }

    /// <summary>Transactions (in this household, transfers excluded) whose description contains
    /// <paramref name="prefix"/> — feeds the add dialog's description autofill. The newest transaction
    /// per merchant key comes back, those whose description starts with the prefix first, capped at
    /// <paramref name="take"/>, each with its account, category and amount.</summary>
    public async Task<IReadOnlyList<DescriptionSuggestion>> SuggestDescriptionsAsync(
        Guid householdId, string prefix, int take = 8, CancellationToken ct = default)
    {
        var term = prefix.Trim();
        // Below two characters the prefix is too broad to be useful; stay quiet rather than listing
        // every transaction in the household.
        if (term.Length < 2) return Array.Empty<DescriptionSuggestion>();

        // Pull in candidate transactions (household, non-transfer, description containing the term)
        // newest first. Cap the scan at 200 rows, then group and rank in memory.
        var scan = await db.Transactions
            .Where(t => t.HouseholdId == householdId
                     && t.Type != TransactionType.Transfer
                     && EF.Functions.Like(t.Description, string.Format("%{0}%", term)))
            .OrderByDescending(t => t.PostedDate)
            .ThenByDescending(t => t.Id)
            .Select(t => new { t.Description, t.MerchantKey, t.AccountId, t.CategoryId, t.Amount })
            .Take(200)
            .ToListAsync(ct);

        return scan
            .GroupBy(t => t.MerchantKey ?? MerchantKey.From(t.Description), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(t => t.Description.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            .Take(take)
            .Select(t => new DescriptionSuggestion(t.Description, t.AccountId, t.CategoryId, t.Amount))
            .ToList();
    }

    /// <summary>Sets (or clears, with null) a transaction's category — as a manual override. The
    /// transaction and the category must both be the household's.</summary>
    public async Task SetCategoryAsync(Guid householdId, Guid transactionId, Guid? categoryId, CancellationToken ct = default)
    {
        var t = await db.Transactions.FirstOrDefaultAsync(t => t.Id == transactionId && t.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException($"Transaction {transactionId} not found.");
        if (categoryId is { } cid && !await db.Categories.AnyAsync(c => c.Id == cid && c.HouseholdId == householdId, ct))
            throw new InvalidOperationException($"Category {cid} not found.");

        t.CategoryId = categoryId;
        t.CategorySource = categoryId is null ? CategorySource.None : CategorySource.Manual;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Sets (or clears, with null/blank) a transaction's free-text notes — the quick marker a
    /// user keys to flag follow-up, e.g. "followup". Household-scoped lookup mirrors Delete.</summary>
    public async Task SetNotesAsync(Guid householdId, Guid transactionId, string? notes,
        CancellationToken ct = default)
    {
        var t = await db.Transactions
            .FirstOrDefaultAsync(t => t.Id == transactionId && t.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException($"Transaction {transactionId} not found.");

        var trimmed = notes?.Trim();
        t.Notes = string.IsNullOrEmpty(trimmed) ? null : trimmed;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Adds a category for the household and returns it. Names are unique per household —
    /// a second category with the same name (compared case-insensitively) is rejected. An optional
    /// icon key and classification are stored when given; a sub-category (a <paramref name="parentId"/>)
    /// takes its parent's classification, and a category that has sub-categories cannot itself be one.</summary>
    public async Task<Guid> AddCategoryAsync(Guid householdId, string name, string? iconKey,
        CategoryKind kind = CategoryKind.Expense, CancellationToken ct = default, Guid? parentId = null,
        CategoryNecessity? necessity = null)
    {
        name = CleanName(name);
        await EnsureNameFreeAsync(householdId, name, excludeId: null, ct);
        var parent = await ParentAsync(householdId, parentId, self: null, ct);

        var category = new Category
        {
            HouseholdId = householdId, Name = name, IconKey = CleanIcon(iconKey),
            Kind = parent?.Kind ?? kind, ParentId = parent?.Id, Necessity = necessity
        };
        db.Categories.Add(category);
        await db.SaveChangesAsync(ct);
        return category.Id;
    }

    /// <summary>Renames / re-keys / re-classifies an existing category. The name stays unique per
    /// household (a rename onto another spelling's clash is rejected). A sub-category stands one level
    /// deep and shares its parent's classification; a category that has sub-categories of its own
    /// can't slip under another.</summary>
    public async Task UpdateCategoryAsync(Guid householdId, Guid categoryId, string name, string? iconKey,
        CategoryKind kind = CategoryKind.Expense, CancellationToken ct = default, Guid? parentId = null,
        CategoryNecessity? necessity = null)
    {
        name = CleanName(name);
        var category = await db.Categories.FirstOrDefaultAsync(c => c.Id == categoryId && c.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Category not found.");

        await EnsureNameFreeAsync(householdId, name, categoryId, ct);
        var parent = await ParentAsync(householdId, parentId, self: categoryId, ct);

        category.Name = name;
        category.IconKey = CleanIcon(iconKey);
        category.ParentId = parent?.Id;
        category.Kind = parent?.Kind ?? kind;
        category.Necessity = necessity;

        // A category with sub-categories moves to its new classification, keeping its fold.
        foreach (var sub in await db.Categories.Where(c => c.ParentId == categoryId).ToListAsync(ct))
            sub.Kind = category.Kind;

        await db.SaveChangesAsync(ct);
    }

    /// <summary>The parent must belong to this household, can't be the category itself, must stand one
    /// level deep itself, and a category with sub-categories can't be nested under another.</summary>
    async Task<Category?> ParentAsync(Guid householdId, Guid? parentId, Guid? self, CancellationToken ct)
    {
        if (parentId is not { } pid) return null;

        if (pid == self)
            throw new InvalidOperationException("A category cannot be its own sub-category.");

        var parent = await db.Categories
            .FirstOrDefaultAsync(c => c.Id == pid && c.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("That parent category no longer exists.");

        if (parent.ParentId is not null)
            throw new InvalidOperationException(
                $"“{parent.Name}” is already a sub-category; sub-categories go one level deep.");

        if (self is { } id && await db.Categories.AnyAsync(c => c.ParentId == id, ct))
            throw new InvalidOperationException(
                "This category has sub-categories of its own, so it cannot go under another.");

        return parent;
    }

    /// <summary>Deletes a category. Transactions tagged with it are NOT deleted — they simply lose
    /// their category (FK SetNull), so the report goes back to treating them as uncategorized and
    /// management can hand-tag them via the dropdown.</summary>
    public async Task<bool> DeleteCategoryAsync(Guid householdId, Guid categoryId, CancellationToken ct = default)
    {
        var category = await db.Categories.FirstOrDefaultAsync(c => c.Id == categoryId && c.HouseholdId == householdId, ct);
        if (category is null) return false;

        // Only direct children need unlinking: a child's own sub-categories reference *it*, which keeps
        // its id. (ParentId is a Restrict-FK, so this must be done before the parent is removed anyway.)
        var orphans = await db.Categories.Where(c => c.ParentId == categoryId).ToListAsync(ct);
        foreach (var o in orphans)
            o.ParentId = null;

        db.Categories.Remove(category);
        await db.SaveChangesAsync(ct);
        return true;
    }

    static string CleanName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("A category needs a name.");
        return name;
    }

    static string? CleanIcon(string? iconKey) =>
        string.IsNullOrWhiteSpace(iconKey) ? null : iconKey.Trim().ToLowerInvariant();

    /// <summary>Names are unique per household (case-insensitive).</summary>
    async Task EnsureNameFreeAsync(Guid householdId, string name, Guid? excludeId, CancellationToken ct)
    {
        var lower = name.ToLower();
        var taken = await db.Categories.AnyAsync(
            c => c.HouseholdId == householdId && c.Id != excludeId && c.Name.ToLower() == lower, ct);
        if (taken) throw new InvalidOperationException($"A “{name}” category already exists.");
    }

    public async Task<Guid> AddAsync(Guid householdId, Guid accountId, DateOnly date, decimal signedAmount,
        string description, Guid? categoryId, CancellationToken ct = default)
        => (await AddManyAsync(householdId, new[]
        {
            new NewTransaction(accountId, date, signedAmount, description, categoryId, CategorySource.Manual)
        }, ct))[0];

    public async Task<IReadOnlyList<Guid>> AddManyAsync(Guid householdId, IReadOnlyList<NewTransaction> rows,
        CancellationToken ct = default)
    {
        if (rows.Count == 0) return Array.Empty<Guid>();

        // Count existing occurrences for every account these rows touch in one query, then hand out
        // occurrence indexes from that running in-memory tally.
        var accountIds = rows.Select(r => r.AccountId).Distinct().ToList();
        var existing = await db.Transactions.Where(t => accountIds.Contains(t.AccountId))
            .Select(t => new { t.AccountId, t.PostedDate, t.Amount, t.NormalizedDescriptionHash })
            .ToListAsync(ct);
        var counts = existing.GroupBy(x => (x.AccountId, x.PostedDate, x.Amount, x.NormalizedDescriptionHash))
                             .ToDictionary(g => g.Key, g => g.Count());

        var ids = new List<Guid>(rows.Count);
        foreach (var r in rows)
        {
            var type = r.SignedAmount >= 0 ? TransactionType.Credit : TransactionType.Debit;
            var t = BuildTransaction(householdId, counts, r.AccountId, r.Date, r.SignedAmount,
                r.Description, r.CategoryId, type, transferGroupId: null);
            if (r.CategoryId is not null) t.CategorySource = r.Source;    // only meaningful with a category
            db.Transactions.Add(t);
            ids.Add(t.Id);
        }
        await db.SaveChangesAsync(ct);
        return ids;
    }

    /// <summary>Adds a paired transfer as ONE atomic unit: an outflow of <paramref name="amount"/> from
    /// the source account and a matching inflow into the destination, sharing a fresh
    /// <c>TransferGroupId</c>. Both rows land together (one save) or neither does — a move of money
    /// can't leave one leg orphaned the way two standalone entries could. The source drops by exactly
    /// what the destination rises, so the move changes no total.</summary>
    public async Task<Guid> AddTransferAsync(Guid householdId, Guid fromAccountId, Guid toAccountId,
        DateOnly date, decimal amount, string? note, CancellationToken ct = default)
    {
        if (fromAccountId == toAccountId)
            throw new InvalidOperationException("Transfer needs two different accounts.");
        if (amount <= 0)
            throw new InvalidOperationException("Transfer amount must be positive.");

        // Both accounts must exist and belong to this household — the household boundary is enforced
        // here (never trust the client).
        var accountNames = await db.Accounts
            .Where(a => a.HouseholdId == householdId && (a.Id == fromAccountId || a.Id == toAccountId))
            .Select(a => new { a.Id, a.Name })
            .ToListAsync(ct);
        var from = accountNames.FirstOrDefault(a => a.Id == fromAccountId)?.Name
            ?? throw new InvalidOperationException("Source account not found.");
        var to = accountNames.FirstOrDefault(a => a.Id == toAccountId)?.Name
            ?? throw new InvalidOperationException("Destination account not found.");

        // Existing occurrences on both accounts, so each leg gets the next free occurrence index.
        var existing = await db.Transactions
            .Where(t => t.AccountId == fromAccountId || t.AccountId == toAccountId)
            .Select(t => new { t.AccountId, t.PostedDate, t.Amount, t.NormalizedDescriptionHash })
            .ToListAsync(ct);
        var counts = existing.GroupBy(x => (x.AccountId, x.PostedDate, x.Amount, x.NormalizedDescriptionHash))
                             .ToDictionary(g => g.Key, g => g.Count());

        var groupId = Guid.CreateVersion7();
        var noteSuffix = string.IsNullOrWhiteSpace(note) ? "" : $" — {note.Trim()}";

        var outflow = BuildTransaction(householdId, counts, fromAccountId, date, -amount,
            $"Transfer to {to}{noteSuffix}", categoryId: null, TransactionType.Transfer, transferGroupId: groupId);
        var inflow = BuildTransaction(householdId, counts, toAccountId, date, amount,
            $"Transfer from {from}{noteSuffix}", categoryId: null, TransactionType.Transfer, transferGroupId: groupId);

        // Both rows OR nothing: a single SaveChanges is one transaction, so a DB failure on the second
        // insert rolls back the first too — no orphaned outflow or inflow.
        db.Transactions.Add(outflow);
        db.Transactions.Add(inflow);
        await db.SaveChangesAsync(ct);

        return groupId;
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid transactionId, CancellationToken ct = default)
    {
        // Deleting either leg of a transfer deletes the whole group, so the halves can't be
        // separated; anything else is a single row. Household-scoped: a row outside the household
        // deletes nothing.
        var t = await db.Transactions
            .FirstOrDefaultAsync(t => t.HouseholdId == householdId && t.Id == transactionId, ct);
        var groupId = t?.TransferGroupId ?? (t is null ? transactionId : null);

        if (groupId is not null)
        {
            var rows = await db.Transactions
                .Where(t => t.HouseholdId == householdId && t.TransferGroupId == groupId)
                .ToListAsync(ct);
            if (rows.Count == 0) return false;        // belongs to another household, or already gone
            db.Transactions.RemoveRange(rows);
        }
        else
            db.Transactions.Remove(t);

        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Records a payment made from <paramref name="fromAccountId"/> toward a debt and returns
    /// its id. Separate from <see cref="AddTransferAsync"/> because that's a strict two-legged move: a
    /// loan payment or card bill is a one-legged outflow, never paired or netted, optionally tied to a
    /// loan event.</summary>
    public async Task<Guid> AddAssetPaymentAsync(Guid householdId, Guid fromAccountId,
        DateOnly date, decimal amount, string description, Guid? loanEventId = null,
        CancellationToken ct = default)
    {
        if (amount <= 0)
            throw new InvalidOperationException("Payment amount must be positive.");

        if (!await db.Accounts.AnyAsync(a => a.HouseholdId == householdId && a.Id == fromAccountId, ct))
            throw new InvalidOperationException("Source account not found.");

        var existing = await db.Transactions
            .Where(t => t.AccountId == fromAccountId)
            .Select(t => new { t.AccountId, t.PostedDate, t.Amount, t.NormalizedDescriptionHash })
            .ToListAsync(ct);
        var counts = existing.GroupBy(x => (x.AccountId, x.PostedDate, x.Amount, x.NormalizedDescriptionHash))
                             .ToDictionary(g => g.Key, g => g.Count());

        // Negative signed amount, typed as a transfer — the same shape as AddTransferAsync's outflow
        // leg, but a single leg with no transfer group: money left this account toward the debt.
        var tx = BuildTransaction(householdId, counts, fromAccountId, date, -amount,
            description, categoryId: null, TransactionType.Transfer, transferGroupId: null);
        tx.LoanEventId = loanEventId;

        db.Transactions.Add(tx);
        await db.SaveChangesAsync(ct);
        return tx.Id;
    }

    /// <summary>Builds one transaction row with its composite-uniqueness identity filled in. The
    /// occurrence index is assigned from the running in-memory <paramref name="counts"/> (never the
    /// database), so callers can batch-assign indexes for several rows that share a hash before
    /// saving — see <see cref="AddManyAsync"/>.</summary>
    static Transaction BuildTransaction(Guid householdId, Dictionary<(Guid, DateOnly, decimal, string), int> counts,
        Guid accountId, DateOnly date, decimal signedAmount, string? description, Guid? categoryId,
        TransactionType type, Guid? transferGroupId)
    {
        var desc = string.IsNullOrWhiteSpace(description) ? "(no description)" : description.Trim();
        var hash = TransactionDeduplicator.HashDescription(desc);
        var key = (accountId, date, signedAmount, hash);
        var index = counts.TryGetValue(key, out var n) ? n : 0;
        counts[key] = index + 1;

        return new Transaction
        {
            HouseholdId = householdId,
            AccountId = accountId,
            PostedDate = date,
            Amount = signedAmount, // sign convention: negative = out of the account, positive = in
            Type = type,
            Description = desc,
            NormalizedDescriptionHash = hash,
            OccurrenceIndex = index,
            CategoryId = categoryId,
            CategorySource = categoryId is null ? CategorySource.None : CategorySource.Manual,
            MerchantKey = MerchantKey.From(desc),
            TransferGroupId = transferGroupId
        };
    }
}
