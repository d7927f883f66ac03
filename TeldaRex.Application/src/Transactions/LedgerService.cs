/*
 * Builds one household's unified ledger for a date range from three sources: bank and card
 * transactions, security trades, and flows on manually tracked assets. Each becomes a common
 * LedgerEntry with a signed amount. Name maps for accounts, manual assets, categories and savings
 * goals are loaded first, so each row resolves its names in memory instead of querying per row.
 * Rows whose account or asset is missing from these maps are skipped. Class, owner, category,
 * direction and text filters, newest-first ordering and the row limit all run in memory after all
 * three sources are loaded.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Transactions;

public sealed class LedgerService
{
    private readonly ITeldaRexDbContext db;

    public LedgerService(ITeldaRexDbContext db) => this.db = db;

    /// <summary>
    /// Newest first. Reads list fields alongside the ids and resolves
    /// names from one small map per source.
    /// </summary>
    public async Task<IReadOnlyList<LedgerEntry>> GetAsync(
        Guid householdId,
        AssetClass? assetClass, Guid? accountId, Guid? categoryId,
        LedgerDirection direction, string? search,
        DateOnly from, DateOnly to, int take = 1000, CancellationToken ct = default)
    {
        // Each map holds only this household's rows, so a lookup hit also confirms the row belongs
        // to the household.
        var accounts = (await db.Accounts.Where(a => a.HouseholdId == householdId)
            .Select(a => new { a.Id, a.Name, a.AssetClass }).ToListAsync(ct))
            .ToDictionary(a => a.Id);
        var assets = (await db.ManualAssets.Where(m => m.HouseholdId == householdId)
            .Select(m => new { m.Id, m.Name, m.AssetClass }).ToListAsync(ct))
            .ToDictionary(m => m.Id);
        var cats = (await db.Categories.Where(c => c.HouseholdId == householdId)
            .Select(c => new { c.Id, c.Name }).ToListAsync(ct)).ToDictionary(c => c.Id, c => c.Name);
        var goals = (await db.SavingsGoals.Where(g => g.HouseholdId == householdId)
            .Select(g => new { g.Id, g.Name }).ToListAsync(ct)).ToDictionary(g => g.Id, g => g.Name);

        var all = new List<LedgerEntry>();

        // --- bank + credit ---
        var txs = await db.Transactions.Where(t => t.HouseholdId == householdId
                && t.PostedDate >= from && t.PostedDate <= to)
            .Select(t => new
            {
                t.Id, t.PostedDate, t.AccountId, t.Description, t.Amount, t.CategoryId,
                t.Type, t.BalanceAfter, t.SavingsGoalId, t.Notes,
            }).ToListAsync(ct);

        foreach (var t in txs)
        {
            // A transaction whose AccountId is not in the household's account map produces no
            // entry.
            if (!accounts.TryGetValue(t.AccountId, out var a)) continue;
            // Cash rows on EquityIndia or EquityInternational accounts are reported under
            // AssetClass.Cash; every other account class passes through unchanged.
            var ac = a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational ? AssetClass.Cash : a.AssetClass;
            // Any transaction type not listed here gets a null reference kind.
            var refKind = t.Type switch
            {
                TransactionType.Transfer => "Transfer",
                TransactionType.Interest => "Interest",
                TransactionType.Dividend => "Dividend",
                TransactionType.Fee => "Fee",
                TransactionType.Tax => "Tax",
                TransactionType.Refund => "Refund",
                TransactionType.Emi => "EMI",
                TransactionType.Salary => "Salary",
                TransactionType.CardPayment => "Card payment",
                _ => null,
            };
            all.Add(new LedgerEntry(
                t.Id, t.PostedDate, LedgerSource.Cash, ac,
                a.Id, a.Name, t.Description, null,
                t.Amount, refKind,
                t.CategoryId, t.CategoryId is { } cid && cats.TryGetValue(cid, out var cn) ? cn : null,
                t.BalanceAfter,
                t.SavingsGoalId, t.SavingsGoalId is { } sid && goals.TryGetValue(sid, out var gn) ? gn : null,
                t.Notes));
        }

        // --- investment trades ---
        var trades = await db.SecurityTransactions.Where(t => t.HouseholdId == householdId
                && t.TradeDate >= from && t.TradeDate <= to)
            .Join(db.Securities, t => t.SecurityId, s => s.Id,
                (t, s) => new
                {
                    t.Id, t.TradeDate, t.AccountId, t.Type, t.Quantity, t.Price, t.Fees,
                    t.Currency, t.FxRateToInr, s.Symbol, SecurityName = s.Name, s.Kind,
                })
            .ToListAsync(ct);

        foreach (var t in trades)
        {
            if (!accounts.TryGetValue(t.AccountId, out var a)) continue;
            // For equity accounts, the class comes from the trade's currency through
            // EquityClassifier.ForCurrency rather than from the account.
            var ac = a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational
                ? Analytics.EquityClassifier.ForCurrency(t.Currency)
                : a.AssetClass;
            // A missing FX rate counts as 1, so the amount is used as already being in INR.
            var rate = t.FxRateToInr ?? 1m;
            // When Price is zero, Quantity itself is used as the gross value. For example, 10
            // units at 250 give 2500, while quantity 500 at price 0 gives 500.
            var gross = t.Price != 0 ? t.Quantity * t.Price : t.Quantity;
            // Buy and TransferIn become negative and every other trade type positive, then the
            // result is scaled by the rate. For example, a Buy of 10 at 250 with rate 83 gives
            // -207500.
            var signed = (t.Type is TradeType.Buy or TradeType.TransferIn ? -gross : gross) * rate;
            var isMetal = t.Kind is SecurityKind.Gold or SecurityKind.Silver;
            // Gold and silver titles show the quantity in grams. Other Buy and Sell trades show
            // quantity and symbol, and the remaining types show only the type and symbol.
            var what = isMetal
                ? $"{t.Type} {t.Quantity:0.####} g {(t.Kind == SecurityKind.Gold ? "gold" : "silver")}"
                : t.Type is TradeType.Buy or TradeType.Sell ? $"{t.Type} {t.Quantity:0.####} {t.Symbol}" : $"{t.Type} · {t.Symbol}";
            var sub = isMetal ? $"at {t.Price:N0}/g · {a.Name}"
                : t.Price != 0 ? $"@ {t.Price:0.##} {t.Currency} · {a.Name}" : $"{t.SecurityName} · {a.Name}";
            all.Add(new LedgerEntry(
                t.Id, t.TradeDate, LedgerSource.Trade, ac,
                a.Id, a.Name, what, sub, signed, t.Type.ToString(),
                null, null, null, null, null, null));
        }

        // --- manually-tracked assets/debts ---
        var assetFlows = await db.ManualAssetTransactions.Where(t => t.HouseholdId == householdId
                && t.Date >= from && t.Date <= to)
            .Select(t => new { t.Id, t.Date, t.ManualAssetId, t.Flow, t.Amount, t.Note })
            .ToListAsync(ct);

        foreach (var t in assetFlows)
        {
            if (!assets.TryGetValue(t.ManualAssetId, out var m)) continue;
            // Only Sell is negated, so every other flow keeps its stored sign. For example, a Sell
            // of 5000 gives -5000.
            var signed = t.Flow == AssetFlow.Sell ? -t.Amount : t.Amount;
            all.Add(new LedgerEntry(
                t.Id, t.Date, LedgerSource.AssetAdjustment, m.AssetClass,
                m.Id, m.Name, $"{t.Flow} · {m.Name}", t.Note, signed, t.Flow.ToString(),
                null, null, null, null, null, null));
        }

        // --- filter ---
        IEnumerable<LedgerEntry> q = all;
        // Each filter wraps the previous query lazily, so nothing is evaluated until the final
        // ToList.
        if (assetClass is { } ac2) q = q.Where(e => e.AssetClass == ac2);
        if (accountId is { } aid) q = q.Where(e => e.OwnerId == aid);
        if (categoryId is { } catId) q = q.Where(e => e.CategoryId == catId);
        // In includes zero amounts, because the check is >= 0, while Out requires a strictly
        // negative amount.
        q = direction switch
        {
            LedgerDirection.In => q.Where(e => e.AmountInr >= 0),
            LedgerDirection.Out => q.Where(e => e.AmountInr < 0),
            _ => q,
        };
        // Search matches the title, owner name or subtitle, ignoring case. A null subtitle never
        // matches.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(e => e.Title.Contains(s, StringComparison.OrdinalIgnoreCase)
                || e.OwnerName.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (e.Subtitle?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Entries on the same date are ordered by Id descending. The take limit applies after all
        // filters, so filtered rows never use up the limit.
        return q.OrderByDescending(e => e.Date).ThenByDescending(e => e.Id).Take(take).ToList();
    }
}
