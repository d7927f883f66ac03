/*
 * Builds a household's asset allocation by first collecting flat rows (class, account id, name,
 * invested, value) from several sources, then grouping them by asset class. Live equity holdings
 * are read first, and their account ids are skipped in the later account loop so those accounts do
 * not produce a second row. The other sources are credit-card transaction nets, metal trades at
 * open cost, retirement entry balances, latest valuation snapshots, manual assets, and
 * equity-account cash converted to INR through the equity service. Each class row is then given
 * position counts and net grams per purity before the totals are summed.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Common;
using TeldaRex.Application.Metals;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

/// <summary>Household current-value breakdown by asset class. Equity rows per account from the live
/// holdings; credit cards as negative rows from their transaction net; metals at open cost;
/// provident-fund entry accounts at their invested balance; manual assets and other accounts from
/// their latest valuation snapshot; uninvested broker balances as cash.</summary>
public sealed class AssetAllocationService
{
    private readonly ITeldaRexDbContext db;
    private readonly EquityQueryService equity;

    public AssetAllocationService(ITeldaRexDbContext db, EquityQueryService equity)
    {
        this.db = db;
        this.equity = equity;
    }

    public async Task<AssetAllocation> GetAllocationAsync(Guid householdId, CancellationToken ct = default)
    {
        // Equity book (stock + crypto positions, live values).
        var holdings = await this.equity.GetHoldingsAsync(householdId, ct);
        // Ids of accounts that have live holdings; the account loop below skips them.
        var accountIds = holdings.Select(h => h.AccountId).ToHashSet();

        var allAccounts = await this.db.Accounts
            .Where(a => a.HouseholdId == householdId)
            .Select(a => new { a.Id, a.Name, a.AssetClass, a.Type, a.Currency })
            .ToListAsync(ct);

        var manualAssets = await this.db.ManualAssets
            .Where(m => m.HouseholdId == householdId)
            .Select(m => new { m.Id, m.Name, m.AssetClass, m.AcquisitionCost })
            .ToListAsync(ct);

        // SnapshotOrder defines "latest" per account / manual asset.
        var snaps = await this.db.ValuationSnapshots.Where(v => v.HouseholdId == householdId).ToListAsync(ct);
        // Account and manual-asset snapshots share one dictionary keyed by the nullable id, which
        // is why the lookups below cast ids to Guid?; each key keeps the value of the first
        // snapshot in SnapshotOrder.NewestFirst.
        var latestSnap = snaps.GroupBy(v => v.AccountId ?? v.ManualAssetId)
            .ToDictionary(g => g.Key, g => SnapshotOrder.NewestFirst(g).First().Value);

        var rows = new List<(AssetClass Class, Guid AccountId, string Name, decimal Invested, decimal Value)>();

        // The class comes from each holding's currency, so one account holding positions in two
        // currencies that classify differently yields two rows under different classes; the row
        // name is taken from the group's first holding.
        foreach (var grp in holdings.GroupBy(h => (Class: EquityClassifier.ForCurrency(h.Currency), h.AccountId)))
        {
            rows.Add((
                grp.Key.Class,
                grp.Key.AccountId,
                grp.First().AccountName,
                grp.Sum(h => h.InvestedInr),
                grp.Sum(h => h.MarketValueInr)));
        }

        // Credit cards — net of their transactions; only an owed (negative) balance becomes a row.
        var cardIds = allAccounts.Where(a => a.Type == AccountType.CreditCard).Select(a => a.Id).ToList();
        // The query is skipped when there are no cards; each card's net is the signed sum of its
        // transaction amounts.
        var cardBalances = cardIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await this.db.Transactions.Where(t => t.HouseholdId == householdId && cardIds.Contains(t.AccountId))
                .GroupBy(t => t.AccountId).Select(g => new { AccountId = g.Key, Net = g.Sum(t => t.Amount) })
                .ToListAsync(ct))
                .ToDictionary(x => x.AccountId, x => x.Net);

        // Metal holdings (Gold/Silver) — invested is the open cost of the account's trades.
        var metalIds = allAccounts.Where(a => MetalService.IsMetalClass(a.AssetClass)).Select(a => a.Id).ToList();
        // These trades feed both the open cost per account here and the net grams per purity
        // computed near the end.
        var metalTrades = metalIds.Count == 0
            ? new List<SecurityTransaction>()
            : await this.db.SecurityTransactions.Where(t => t.HouseholdId == householdId && metalIds.Contains(t.AccountId)).ToListAsync(ct);

        var metalOpenCost = metalTrades
            .GroupBy(t => t.AccountId)
            .ToDictionary(g => g.Key, g => MetalSnapshots.OpenCost(g));

        // Symbols are used only to resolve each trade's purity in the grams breakdown.
        var metalSymbols = metalTrades.Count == 0
            ? new Dictionary<Guid, string>()
            : await this.db.Securities
                .Where(x => metalTrades.Select(t => t.SecurityId).Distinct().Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Symbol, ct);

        // Provident-fund entry accounts — invested comes from their entry balance.
        var pfIds = allAccounts.Where(a => a.AssetClass == AssetClass.Retirement).Select(a => a.Id).ToList();
        var entryInvested = new Dictionary<Guid, decimal>();
        // Full account entities are loaded because EntryBalances.IsEntryAccount and Invested take
        // the entity together with that account's transactions; retirement accounts that are not
        // entry accounts get no entry value.
        if (pfIds.Count > 0)
        {
            var pfAccounts = await this.db.Accounts.Where(a => pfIds.Contains(a.Id)).ToListAsync(ct);
            var byAccount = (await this.db.Transactions.Where(t => pfIds.Contains(t.AccountId)).ToListAsync(ct))
                .ToLookup(t => t.AccountId);
            foreach (var a in pfAccounts.Where(EntryBalances.IsEntryAccount))
                entryInvested[a.Id] = EntryBalances.Invested(a, byAccount[a.Id]);
        }

        foreach (var a in allAccounts)
        {
            // Accounts with live holdings already produced their rows above.
            if (accountIds.Contains(a.Id))
                continue;

            if (a.Type == AccountType.CreditCard)
            {
                // Math.Min keeps only an owed balance: a net of -12,000 gives a row with -12,000
                // as both invested and value, while a net of +500 or a card with no transactions
                // becomes zero and adds no row.
                var owed = Math.Min(decimal.Zero, cardBalances.GetValueOrDefault(a.Id));
                if (owed != decimal.Zero)
                    rows.Add((a.AssetClass, a.Id, a.Name, owed, owed));
            }
            else
            {
                // With no snapshot the current value is 0.
                var current = latestSnap.GetValueOrDefault((Guid?)a.Id);
                // Invested is chosen in order: metal open cost, then entry balance, then the
                // current value itself; for example, a metal account with open cost 50,000 and a
                // latest snapshot of 62,000 gets invested 50,000 and value 62,000.
                var invested = metalOpenCost.TryGetValue(a.Id, out var cost)
                    ? cost
                    : entryInvested.TryGetValue(a.Id, out var entry) ? entry : current;
                if (invested != decimal.Zero || current != decimal.Zero)
                    rows.Add((a.AssetClass, a.Id, a.Name, invested, current));
            }
        }

        // Manual assets — latest snapshot, falling back to the acquisition cost.
        foreach (var m in manualAssets)
        {
            // Without a snapshot the value falls back to the acquisition cost, or 0 when that is
            // also missing.
            var current = latestSnap.GetValueOrDefault((Guid?)m.Id, m.AcquisitionCost ?? 0);
            // When no acquisition cost is recorded, invested equals the current value, so that
            // asset shows no gain.
            var invested = m.AcquisitionCost ?? current;
            if (invested != 0 || current != 0)
                rows.Add((m.AssetClass, m.Id, m.Name, invested, current));
        }

        // Uninvested balance of stock / crypto accounts, converted to INR and shown as cash.
        var equityIds = allAccounts
            .Where(a => a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational)
            .ToDictionary(a => a.Id, a => (a.Name, a.Currency));
        if (equityIds.Count > 0)
        {
            // This pass does not check accountIds, so equity accounts that also have live holdings
            // can add a cash row here.
            var bals = await this.db.Transactions
                .Where(t => t.HouseholdId == householdId && equityIds.Keys.Contains(t.AccountId))
                .GroupBy(t => t.AccountId)
                .Select(g => new { AccountId = g.Key, Balance = g.Sum(t => t.Amount) })
                .ToListAsync(ct);

            foreach (var b in bals.Where(c => c.Balance != 0m))
            {
                var (name, ledgerCurrency) = equityIds[b.AccountId];
                // A null result from the conversion drops that balance from the allocation instead
                // of adding a row.
                var inr = await this.equity.ToInrAsync(b.Balance, ledgerCurrency, ct);
                if (inr is { } i)
                    rows.Add((AssetClass.Cash, b.AccountId, name + " · Cash", i, i));
            }
        }

        // Accounts within a class are listed by current value, largest first.
        static IReadOnlyList<AccountAllocation> Children(IGrouping<AssetClass, (AssetClass Class, Guid AccountId, string Name, decimal Invested, decimal Value)> g)
            => g.OrderByDescending(p => p.Value)
                .Select(p => new AccountAllocation(p.AccountId, p.Name, p.Invested, p.Value))
                .ToList();

        // Class totals include negative card rows, and classes are ordered by current value,
        // largest first.
        var grouped = rows
            .GroupBy(p => p.Class)
            .Select(g => new AssetAllocationRow(g.Key, g.Sum(p => p.Invested), g.Sum(p => p.Value), Children(g)))
            .OrderByDescending(r => r.CurrentValue)
            .ToList();

        // Distinct-instrument position counts per equity class.
        var positionsByClass = holdings.GroupBy(h => EquityClassifier.ForCurrency(h.Currency))
            .ToDictionary(g => g.Key, g => g.Select(h => h.Symbol).Distinct().Count());

        // Net grams per purity per bullion class (sells subtract), in the purities' listed order.
        var classOf = allAccounts.ToDictionary(a => a.Id, a => a.AssetClass);
        // Every metal trade's account appears in classOf because metalIds were drawn from
        // allAccounts. A symbol without a known purity falls back to the metal's default purity:
        // silver for DigitalSilver, gold otherwise. Sells subtract, so buying 10 g and selling 4 g
        // leaves 6 g; nets of zero or below are dropped.
        var gramsByClass = metalTrades.GroupBy(t => classOf[t.AccountId])
            .ToDictionary(g => g.Key,
                g => g.GroupBy(t => MetalPurities.BySymbol(metalSymbols.GetValueOrDefault(t.SecurityId))
                        ?? MetalPurities.Default(g.Key == AssetClass.DigitalSilver ? Metal.Silver : Metal.Gold))
                    .Select(p => (Purity: p.Key, Grams: p.Sum(t => t.Type == TradeType.Sell ? -t.Quantity : t.Quantity)))
                    .Where(p => p.Grams > decimal.Zero)
                    .OrderBy(p => MetalPurities.All.ToList().IndexOf(p.Purity))
                    .Select(p => (p.Purity.Code, p.Grams))
                    .ToList());
        // Classes with no equity holdings get a position count of 0, and classes with no metal
        // trades get an empty grams list.
        grouped = grouped.Select(r => r with
        {
            Positions = positionsByClass.GetValueOrDefault(r.AssetClass),
            GramsByPurity = gramsByClass.TryGetValue(r.AssetClass, out var gbp) ? gbp : []
        }).ToList();

        // The overall totals are sums of the class rows, so owed card balances reduce them and
        // converted cash adds to them.
        return new AssetAllocation(grouped.Sum(r => r.InvestmentValue), grouped.Sum(r => r.CurrentValue), grouped);
    }
}
