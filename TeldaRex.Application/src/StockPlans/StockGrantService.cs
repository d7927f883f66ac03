/*
 * Keeps a household's RSU grants, their vesting schedules and the trades that settle each vest.
 * Saving a grant checks the draft and rebuilds only the pending part of the schedule, leaving
 * settled vests as they are. Settling a vest posts a buy, and optionally a sell-to-cover, through
 * the equity commit service, then stores those transaction ids on the vest. Undoing a vest removes
 * those transactions only if they carry this class's notes and no later sale could have drawn on
 * the lot. Every mutating method saves through the shared context and then calls NotifyChanged on
 * the optional replan signal; when vest statuses change, GrantVestMatcher.Settle runs before the
 * save.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Notifications;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.StockPlans;

/// <summary>
/// RSU grants and their vesting schedules. A vest is recorded as a buy into a stock lot
/// via <see cref="IEquityCommitService.AddTradeAsync"/>.
/// </summary>
public sealed class StockGrantService(
    ITeldaRexDbContext db,
    IEquityCommitService equity,
    IReminderReplanSignal? replan = null) : IStockGrantService
{
    /// <summary>Lot notes of a vest's entries — the void (<see cref="UndoVestAsync"/>) finds a
    /// vest's own entries by these.</summary>
    public const string VestNote = "Grant vest";

    /// <summary>Lot note of the sale that covers a vest's tax.</summary>
    public const string TaxSaleNote = "Sold to cover tax";

    /// <summary>
    /// Runs two untracked queries: the grants with their vests and accounts, then the lot ids of
    /// the buy transactions linked to settled vests, keyed by transaction id. Grants are sorted by
    /// grant date and vests by vest date, with id as the tie-break in both. A vest is flagged due
    /// when it is still Scheduled and its date is on or before today.
    /// </summary>
    public async Task<IReadOnlyList<GrantView>> ListAsync(Guid householdId, DateOnly today,
        CancellationToken ct = default)
    {
        var grants = await db.StockGrants.AsNoTracking()
            .Include(g => g.Vests)
            .Include(g => g.Account)
            .Where(g => g.HouseholdId == householdId)
            .ToListAsync(ct);

        // Lot names of the settled vests' entries.
        var lotIds = grants.SelectMany(g => g.Vests)
            .Where(v => v.SecurityTransactionId != null)
            .Select(v => v.SecurityTransactionId!.Value).ToList();
        // A linked transaction that is not found leaves the vest's lot name null through
        // GetValueOrDefault.
        var lots = await db.SecurityTransactions.AsNoTracking()
            .Where(t => lotIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.LotId, ct);

        // A grant whose account did not load shows an empty account name.
        return grants.OrderBy(g => g.GrantDate).ThenBy(g => g.Id)
            .Select(g => new GrantView(g.Id, g.AccountId, g.Account?.Name ?? "",
                g.Symbol, g.CompanyName, g.GrantNumber, g.GrantDate, g.AcceptedDate, g.TotalUnits,
                g.Currency, g.Status, g.Notes,
                g.Vests.OrderBy(v => v.VestDate).ThenBy(v => v.Id)
                    .Select(v => new VestView(v.Id, v.VestDate, v.Units, v.Status,
                        v.FmvPerShare, v.SharesWithheld, v.SecurityTransactionId,
                        v.SecurityTransactionId == null
                            ? null
                            : lots.GetValueOrDefault(v.SecurityTransactionId.Value),
                        v.Status == VestStatus.Scheduled && v.VestDate <= today,
                        v.TaxSaleTransactionId != null))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// Checks run in order: ticker, units, a non-empty schedule, positive vest units, then vest
    /// dates. A vest dated on the grant date itself passes.
    /// </summary>
    public async Task<Guid> SaveAsync(Guid householdId, GrantDraft draft,
        CancellationToken ct = default)
    {
        var symbol = draft.Symbol?.Trim().ToUpperInvariant() ?? "";
        if (symbol.Length == 0)
            throw new ArgumentException("A grant needs the ticker its shares trade under.");
        if (draft.TotalUnits <= 0)
            throw new ArgumentException("A grant needs a number of units.");
        if (draft.Vests.Count == 0)
            throw new ArgumentException("Add the vesting schedule - at least one vest.");
        if (draft.Vests.Any(v => v.Units <= 0))
            throw new ArgumentException("Every vest needs units.");
        if (draft.Vests.Any(v => v.Date < draft.GrantDate))
            throw new ArgumentException("A vest cannot come before the grant date.");
        // An empty or blank currency defaults to USD; any other value is trimmed and upper-cased.
        var currency = string.IsNullOrWhiteSpace(draft.Currency)
            ? "USD" : draft.Currency.Trim().ToUpperInvariant();

        Domain.Entities.StockGrant? grant = null;
        if (draft.Id is { } id)
        {
            grant = await db.StockGrants.Include(g => g.Vests)
                       .FirstOrDefaultAsync(g => g.Id == id && g.HouseholdId == householdId, ct)
                   ?? throw new InvalidOperationException("That grant no longer exists.");
        }

        // Settled vests are history: they must still fit the grant (a topped-up one draws one
        // down); the rest of the schedule is rebuilt from the draft.
        var settled = grant?.Vests.Where(v => v.Status != VestStatus.Scheduled).ToList() ?? [];
        // A draft entry whose id belongs to a settled vest is dropped, so this method cannot
        // change a settled vest's units or date. Example: one settled vest of 100 plus two new
        // draft vests of 50 each gives a total of 200, so TotalUnits must be 200.
        var settledIds = settled.Select(v => v.Id).ToHashSet();
        var wanted = draft.Vests.Where(v => v.Id is not { } vid || !settledIds.Contains(vid)).ToList();
        var total = settled.Sum(v => v.Units) + wanted.Sum(v => v.Units);
        if (total != draft.TotalUnits)
            throw new ArgumentException(
                $"The schedule adds up to {total:0.####} units, not the grant's {draft.TotalUnits:0.####}.");

        // A new account is created and saved by its own SaveChangesAsync before any grant changes
        // are written.
        var accountId = draft.AccountId ?? await NewAccountAsync(householdId, draft, symbol, currency, ct);

        if (grant == null)
        {
            grant = new Domain.Entities.StockGrant { HouseholdId = householdId, Symbol = symbol };
            db.StockGrants.Add(grant);
        }

        grant.AccountId = accountId;
        grant.Symbol = symbol;
        grant.CompanyName = Blank(draft.CompanyName);
        grant.GrantNumber = Blank(draft.GrantNumber);
        grant.GrantDate = draft.GrantDate;
        grant.AcceptedDate = draft.AcceptedDate;
        grant.TotalUnits = draft.TotalUnits;
        grant.Currency = currency;
        grant.Notes = Blank(draft.Notes);

        // Only Scheduled vests missing from the draft are deleted. They are removed from both the
        // navigation list and the set so the tracked graph stays consistent.
        foreach (var v in (grant.Vests ?? []).Where(v => v.Status == VestStatus.Scheduled
                && !wanted.Any(w => w.Id == v.Id)).ToList())
        {
            grant.Vests!.Remove(v);   // dropped from the schedule
            db.GrantVests.Remove(v);
        }
        foreach (var w in wanted)
        {
            // A draft vest with no id, or with an id not on this grant, finds no match and is
            // added as a new row.
            var keep = grant.Vests?.FirstOrDefault(v => v.Id == (w.Id ?? Guid.Empty));
            if (keep == null)
                db.GrantVests.Add(new GrantVest
                {
                    HouseholdId = householdId, GrantId = grant.Id,
                    VestDate = w.Date, Units = w.Units,
                });
            else
            {
                keep.VestDate = w.Date;
                keep.Units = w.Units;
            }
        }

        // The save runs first so that MatchAsync sees the vests as stored.
        await db.SaveChangesAsync(ct);
        // Carry any existing trades of the symbol onto the freshly saved vests.
        await GrantVestMatcher.MatchAsync(db, grant.AccountId, ct);

        replan?.NotifyChanged();
        return grant.Id;
    }

    /// <summary>The grant's own account, as a <see cref="AccountType.RsuAccount"/>
    /// account in the grant's currency.</summary>
    private async Task<Guid> NewAccountAsync(Guid householdId, GrantDraft draft, string symbol,
        string currency, CancellationToken ct)
    {
        // The name falls back from NewAccountName to the company name plus " RSUs", then to the
        // symbol, as in "ACME RSUs". An INR grant gets the Indian equity asset class; every other
        // currency gets the international one.
        var account = new Domain.Entities.Account
        {
            HouseholdId = householdId,
            Name = Blank(draft.NewAccountName)
                   ?? $"{Blank(draft.CompanyName) ?? symbol} RSUs",
            Type = AccountType.RsuAccount,
            AssetClass = currency == "INR" ? AssetClass.EquityIndia : AssetClass.EquityInternational,
            Currency = currency,
        };
        db.Accounts.Add(account);
        await db.SaveChangesAsync(ct);
        return account.Id;
    }

    /// <summary>
    /// A missing grant is a no-op. The vests are removed explicitly along with the grant, but
    /// trades already posted for settled vests are left alone.
    /// </summary>
    public async Task DeleteAsync(Guid householdId, Guid grantId, CancellationToken ct = default)
    {
        var grant = await db.StockGrants.Include(g => g.Vests)
            .FirstOrDefaultAsync(g => g.Id == grantId && g.HouseholdId == householdId, ct);
        if (grant == null) return;

        foreach (var v in (grant.Vests ?? []).ToList()) db.GrantVests.Remove(v);
        db.StockGrants.Remove(grant);
        await db.SaveChangesAsync(ct);
        replan?.NotifyChanged();
    }

    /// <summary>Sell to cover tax: the lot takes the full vest at the FMV; a second disposal
    /// sells the withheld shares at <paramref name="salePrice"/> (the FMV when unknown) against
    /// the vest's own lot (<see cref="LotRelief.SpecificId"/>).</summary>
    public async Task<Guid> RecordVestAsync(Guid householdId, Guid vestId,
        VestExecution execution, CancellationToken ct = default)
    {
        // Sold may be zero but must stay below vestedUnits. A null sale price passes the check at
        // 192 because the pattern does not match null, and the FMV is used later.
        var (cost, vestedUnits, sold, salePrice) = execution;
        var vest = await db.GrantVests.Include(v => v.Grant).ThenInclude(g => g!.Vests)
                       .FirstOrDefaultAsync(v => v.Id == vestId && v.HouseholdId == householdId, ct)
                   ?? throw new InvalidOperationException("That vest no longer exists.");
        if (vest.Status != VestStatus.Scheduled)
            throw new InvalidOperationException("That vest is already settled.");
        if (cost <= 0)
            throw new ArgumentException("Enter the cost per share: the market value on the vest date.");
        if (vestedUnits <= 0)
            throw new ArgumentException("Enter the number of shares that vested.");
        if (sold < 0 || sold >= vestedUnits)
            throw new ArgumentException("Shares sold for tax must be fewer than the shares that vested.");
        if (salePrice is <= 0)
            throw new ArgumentException("The sale price must be above zero.");

        var grant = vest.Grant!;
        // Example: a vest of 100 reports 110, so delta is 10. The next pending vest on or after
        // this date drops from 100 to 90. If that vest had only 10 units, it would reach 0 and the
        // call throws. If there is no later pending vest, TotalUnits grows by 10 instead. A
        // smaller vest gives a negative delta, which adds units to the next vest.
        if (vestedUnits != vest.Units)
        {
            // A top-up adjustment gives the vest a new quantity: the grant absorbs the
            // difference from its next pending vest, or — on the last vest — grows by it,
            // so the schedule still adds up to the grant's total.
            var delta = vestedUnits - vest.Units;
            var next = grant.Vests!.Where(v => v.Status == VestStatus.Scheduled && v.Id != vest.Id
                    && v.VestDate >= vest.VestDate)
                .OrderBy(v => v.VestDate).ThenBy(v => v.Id).FirstOrDefault();
            if (next == null)
                grant.TotalUnits += delta;
            else if (next.Units - delta <= 0)
                throw new ArgumentException(
                    $"That is more than this vest and the next one together ({vest.Units + next.Units:0.####}).");
            else
                next.Units -= delta;
            vest.Units = vestedUnits;
        }

        // The lot records every vested unit at the FMV with zero fees. Its VestNote is what
        // UndoVestAsync later checks.
        var lotTx = await equity.AddTradeAsync(householdId, grant.AccountId, grant.Symbol,
            grant.CompanyName ?? grant.Symbol, null, grant.Currency, vest.VestDate,
            TradeType.Buy, vestedUnits, cost, 0, null, SecurityKind.Equity, ct,
            note: VestNote);

        Guid? taxSaleId = null;
        if (sold > 0)
        {
            // If the buy has no lot name, the sale closes the lot by a "tx:" key built from the
            // buy's id in 32-digit form.
            var lot = await db.SecurityTransactions.Where(t => t.Id == lotTx).Select(t => t.LotId).FirstAsync(ct);
            taxSaleId = await equity.AddTradeAsync(householdId, grant.AccountId, grant.Symbol,
                grant.CompanyName ?? grant.Symbol, null, grant.Currency, vest.VestDate,
                TradeType.Sell, sold, salePrice ?? cost, 0, null, SecurityKind.Equity, ct,
                closesLotId: lot ?? $"tx:{lotTx:N}", relief: LotRelief.SpecificId, note: TaxSaleNote);
        }

        // Settle runs after the vest fields are set and before the save, so the matcher's changes
        // go into the same SaveChangesAsync.
        vest.Status = VestStatus.Vested;
        vest.FmvPerShare = cost;
        vest.SharesWithheld = sold > 0 ? sold : null;
        vest.SecurityTransactionId = lotTx;
        vest.TaxSaleTransactionId = taxSaleId;
        GrantVestMatcher.Settle(grant);
        await db.SaveChangesAsync(ct);
        replan?.NotifyChanged();
        return lotTx;
    }

    /// <summary>
    /// A missing vest is a no-op. If the linked buy lacks VestNote, the vest is still reset to
    /// Scheduled but its transactions stay in place.
    /// </summary>
    public async Task UndoVestAsync(Guid householdId, Guid vestId, CancellationToken ct = default)
    {
        var vest = await db.GrantVests.Include(v => v.Grant).ThenInclude(g => g!.Vests)
            .FirstOrDefaultAsync(v => v.Id == vestId && v.HouseholdId == householdId, ct);
        if (vest == null) return;

        Guid? accountId = null;
        if (vest.SecurityTransactionId is { } txId)
        {
            var lot = await db.SecurityTransactions.FirstOrDefaultAsync(t => t.Id == txId, ct);
            if (lot?.Notes == VestNote)   // only a vest's own entries
            {
                var taxSale = vest.TaxSaleTransactionId is { } sid
                    ? await db.SecurityTransactions.FirstOrDefaultAsync(t => t.Id == sid && t.Notes == TaxSaleNote, ct)
                    : null;
                // The blocking query counts sales of the same security in the same account dated
                // on or after the lot. A sale counts if it names no specific lot or closes this
                // lot by name. The vest's own tax sale is excluded by id.
                var lotName = lot.LotId;
                // A later sale in the account that may have drawn on this lot blocks the void;
                // the vest's own tax sale is excepted.
                if (await db.SecurityTransactions.AnyAsync(t =>
                        t.AccountId == lot.AccountId && t.SecurityId == lot.SecurityId
                        && t.Type == TradeType.Sell && t.TradeDate >= lot.TradeDate
                        && t.Id != vest.TaxSaleTransactionId
                        && (t.ClosesLotId == null || t.ClosesLotId == lotName), ct))
                    throw new InvalidOperationException(
                        "Shares from this vest's account were sold since; remove that sale first.");
                if (taxSale != null) db.SecurityTransactions.Remove(taxSale);
                db.SecurityTransactions.Remove(lot);
                // Recording the account makes the lot names get re-checked after the save, but
                // only when transactions were actually removed.
                accountId = lot.AccountId;
            }
        }

        // The vest is reset and all settlement fields are cleared before Settle recomputes the
        // grant, matching what RecordVestAsync sets.
        vest.Status = VestStatus.Scheduled;
        vest.FmvPerShare = null;
        vest.SharesWithheld = null;
        vest.SecurityTransactionId = null;
        vest.TaxSaleTransactionId = null;
        GrantVestMatcher.Settle(vest.Grant!);
        await db.SaveChangesAsync(ct);
        if (accountId is { } a) await StockPlanLots.EnsureNamedAsync(db, a, ct);
        replan?.NotifyChanged();
    }

    /// <summary>
    /// Only Scheduled vests become Forfeited. Settled vests and their trades remain, and a missing
    /// grant is a no-op.
    /// </summary>
    public async Task CancelAsync(Guid householdId, Guid grantId, CancellationToken ct = default)
    {
        var grant = await db.StockGrants.Include(g => g.Vests)
            .FirstOrDefaultAsync(g => g.Id == grantId && g.HouseholdId == householdId, ct);
        if (grant == null) return;

        foreach (var v in (grant.Vests ?? []).Where(v => v.Status == VestStatus.Scheduled))
            v.Status = VestStatus.Forfeited;
        grant.Status = GrantStatus.Cancelled;
        await db.SaveChangesAsync(ct);
        replan?.NotifyChanged();
    }

    /// <summary>
    /// Returns null for null or whitespace-only text, and the trimmed text otherwise.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
