/*
 * Edits and deletes ledger rows from three stores, chosen by LedgerSource: cash transactions,
 * security trades and manual asset flows. GetAsync builds a LedgerEditView that classifies the
 * row. UpdateAsync and DeleteAsync load that view again, refuse Managed and Metal rows, then
 * dispatch on its kind. Cash and entry edits rewrite the row's dedupe identity through
 * ReplaceIdentityAsync. Trade edits replay FIFO lots against a detached copy before touching the
 * tracked row, and asset-flow edits reverse and reapply the flow on acquisition cost and later
 * valuation snapshots.
 */
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.StockPlans;
using TeldaRex.Application.Pricing;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Metals;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Transactions;

/// <summary>
/// Edits a ledger row by its own identity (id + <see cref="LedgerSource"/>).
///
/// Rows that other processes maintain are refused, and gold or silver trades
/// are changed from their own dialog. Statement rows keep the bank's date and
/// amount; their description, category and note stay editable.
/// </summary>
public sealed partial class LedgerEditService : ILedgerEditService
{
    /// <summary>
    /// Shared context for every query and write; rows loaded here without AsNoTracking are the ones
    /// the later SaveChangesAsync persists.
    /// </summary>
    private readonly ITeldaRexDbContext _db;
    /// <summary>
    /// Used only to fetch a fresh rate to INR when a non-INR trade's date moves.
    /// </summary>
    private readonly IPriceClient _prices;

    /// <summary>
    /// Entry descriptions are stored as label + this separator + free text; NotePart strips exactly
    /// the label's length plus this separator's three characters.
    /// </summary>
    private const string Dash = " — ";

    public LedgerEditService(ITeldaRexDbContext db, IPriceClient prices)
    {
        _db = db;
        _prices = prices;
    }

    /// <summary>
    /// Any source other than Cash or Trade goes to the asset lookup. Each branch returns null when
    /// the row is missing or belongs to another household, which is how updates and deletes stay
    /// scoped to the household.
    /// </summary>
    public async Task<LedgerEditView?> GetAsync(
        Guid householdId, LedgerSource source, Guid id, CancellationToken ct = default)
    {
        return source switch
        {
            LedgerSource.Cash => await CashViewAsync(householdId, id, ct),
            LedgerSource.Trade => await TradeViewAsync(householdId, id, ct),
            _ => await AssetViewAsync(householdId, id, ct)
        };
    }

    public async Task UpdateAsync(
        Guid householdId, LedgerSource source, Guid id, LedgerEdit edit, CancellationToken ct = default)
    {
        // Reloading the view means kind and refusal are decided from stored state, not from
        // whatever the caller last displayed.
        var view = await GetAsync(householdId, source, id, ct)
            ?? throw new InvalidOperationException("That transaction is no longer there.");
        Refuse(view);

        // Refuse has already thrown for Managed and Metal; a kind without a case here returns with
        // nothing changed. Transfer shares the cash path, which rewrites every leg.
        switch (view.Kind)
        {
            case LedgerEditKind.Cash:
            case LedgerEditKind.Transfer:
                await UpdateCashAsync(householdId, view, edit, ct);
                return;
            case LedgerEditKind.Entry:
                await UpdateEntryAsync(householdId, view, edit, ct);
                return;
            case LedgerEditKind.Trade:
                // Trade and asset paths receive the raw id because they reload their own tracked
                // row.
                await UpdateTradeAsync(householdId, id, edit, ct);
                return;
            case LedgerEditKind.AssetFlow:
                await UpdateAssetFlowAsync(householdId, id, edit, ct);
                return;
        }
    }

    public async Task DeleteAsync(
        Guid householdId, LedgerSource source, Guid id, CancellationToken ct = default)
    {
        var view = await GetAsync(householdId, source, id, ct)
            ?? throw new InvalidOperationException("That transaction is no longer there.");
        Refuse(view);

        // Entries share the cash delete path, which rebuilds account balances only when the view's
        // kind is Entry.
        switch (view.Kind)
        {
            case LedgerEditKind.Cash:
            case LedgerEditKind.Transfer:
            case LedgerEditKind.Entry:
                await DeleteCashAsync(householdId, view, ct);
                return;
            case LedgerEditKind.Trade:
                await DeleteTradeAsync(householdId, id, ct);
                return;
            case LedgerEditKind.AssetFlow:
                await DeleteAssetFlowAsync(householdId, id, ct);
                return;
        }
    }

    /// <summary>
    /// Guard run before every update and delete; a Managed view names its owner through ManagedBy
    /// so the message points the user there.
    /// </summary>
    private static void Refuse(LedgerEditView view)
    {
        if (view.Kind == LedgerEditKind.Managed)
        {
            throw new InvalidOperationException(
                $"This was recorded by {view.ManagedBy}; change it there.");
        }
        if (view.Kind == LedgerEditKind.Metal)
        {
            throw new InvalidOperationException(
                "A gold or silver trade is changed from its own dialog.");
        }
    }

    // ─────────────────────────────  Cash  ─────────────────────────────

    private async Task<LedgerEditView?> CashViewAsync(
        Guid householdId, Guid id, CancellationToken ct)
    {
        // Untracked because the view is display data; the update methods reload a tracked copy of
        // the row.
        var tx = await _db.Transactions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (tx is null)
        {
            return null;
        }

        // FirstAsync throws rather than returning null if the row's account is missing.
        var account = await _db.Accounts.AsNoTracking()
            .FirstAsync(a => a.Id == tx.AccountId, ct);
        // Non-null only for a manual row whose account type, asset class and description map to an
        // entry kind.
        var entry = EntryKindOf(account, tx);
        // A transfer group wins over an entry match, so a manual row with a TransferGroupId is a
        // Transfer even if its description reads like an entry.
        var kind = tx.TransferGroupId is not null ? LedgerEditKind.Transfer
            : entry is not null ? LedgerEditKind.Entry
            : LedgerEditKind.Cash;

        string? managedBy = null;
        string? route = null;
        // A funding line takes precedence over a loan event when deciding who manages the row.
        var line = await _db.FundingLines.AsNoTracking()
            .FirstOrDefaultAsync(f => f.TransactionId == id, ct);
        // Managed replaces whatever kind was chosen above, so these rows reach Refuse on any edit
        // or delete.
        if (line is not null)
        {
            kind = LedgerEditKind.Managed;
            managedBy = "a payment toward the property";
            route = $"assets/property/{line.PropertyId}";
        }
        else if (tx.LoanEventId is not null)
        {
            kind = LedgerEditKind.Managed;
            managedBy = "a loan's repayment record";
            route = "loans";
        }

        // An entry shows the magnitude and its note, since the kind gives the sign and the label; a
        // transfer shows the magnitude, since each leg keeps its own sign; a cash row stays signed.
        return new LedgerEditView(
            tx.Id,
            LedgerSource.Cash,
            kind,
            account.Name,
            tx.PostedDate,
            kind is LedgerEditKind.Entry or LedgerEditKind.Transfer ? Math.Abs(tx.Amount) : tx.Amount,
            kind == LedgerEditKind.Entry ? NotePart(tx.Description, entry!.Value) : tx.Description,
            tx.CategoryId,
            tx.Notes ?? "",
            tx.StatementImportId is not null,
            kind == LedgerEditKind.Entry ? AccountEntryRouting.Label(entry!.Value) : null,
            ManagedBy: managedBy,
            ManagedRoute: route);
    }

    /// <summary>
    /// Statement rows never count as entries, so a bank line whose text happens to match an entry
    /// label stays a plain cash row.
    /// </summary>
    private static AccountEntryKind? EntryKindOf(Account account, Transaction tx)
    {
        if (tx.StatementImportId is not null)
        {
            return null;
        }
        return AccountEntryRouting.KindOf(account.Type, account.AssetClass, tx.Description);
    }

    /// <summary>
    /// Drops the label and separator from the front. For example, with a 7-character label the cut
    /// point is 10: a description of 10 characters or fewer gives "", and a longer one returns
    /// everything from index 10 on.
    /// </summary>
    private static string NotePart(string description, AccountEntryKind kind)
    {
        var label = AccountEntryRouting.Label(kind);
        return description.Length <= label.Length + Dash.Length
            ? ""
            : description[(label.Length + Dash.Length)..];
    }

    /// <summary>
    /// What the amount does to the balance: the sign a manual entry of that
    /// kind stores. <see cref="LedgerEdit.Amount"/> is what the user reads on
    /// the row — always recorded as positive.
    /// </summary>
    private static decimal LedgerAmount(AccountEntryKind kind, decimal amount)
        => kind is AccountEntryKind.Withdrawal or AccountEntryKind.EmiPrincipal or AccountEntryKind.EmiInterest
            ? -amount
            : amount;

    /// <summary>
    /// The view supplies the kind (Cash or Transfer); the row itself is reloaded with tracking so
    /// the changes below are saved.
    /// </summary>
    private async Task UpdateCashAsync(
        Guid householdId, LedgerEditView view, LedgerEdit edit, CancellationToken ct)
    {
        var tx = await _db.Transactions.FirstAsync(t => t.Id == view.Id, ct);

        List<Transaction> legs;
        // The group query returns every leg in the household, tx included, so the loop below
        // rewrites tx as one of the legs.
        if (tx.TransferGroupId is { } g)
        {
            legs = await _db.Transactions
                .Where(t => t.HouseholdId == householdId && t.TransferGroupId == g)
                .ToListAsync(ct);
        }
        else
        {
            legs = [tx];
        }

        // Transfers compare magnitudes because each leg keeps its own sign. For example, a leg
        // stored as -500.00 edited to 500.004 rounds to 500.00, so it counts as unchanged.
        var amountChanged = view.Kind == LedgerEditKind.Transfer
            ? Math.Round(Math.Abs(edit.Amount), 2) != Math.Abs(tx.Amount)
            : Math.Round(edit.Amount, 2) != tx.Amount;

        // A transfer amount of zero or less is refused only when the magnitude changes; entering
        // -500 for a 500 leg is no change and passes, and the leg keeps its sign.
        if (amountChanged && view.Kind == LedgerEditKind.Transfer && edit.Amount <= 0)
        {
            throw new InvalidOperationException("Enter an amount greater than zero.");
        }
        // Cash rows take their sign from the edit, so zero is the only value refused; a negative
        // edit makes the row a debit below.
        if (view.Kind == LedgerEditKind.Cash && edit.Amount == 0)
        {
            throw new InvalidOperationException("Enter an amount other than zero.");
        }

        // If any leg came from a statement, the date and amount of the whole transfer are frozen,
        // while the description, category and note still apply.
        if (legs.Any(l => l.StatementImportId is not null))
        {
            if (amountChanged || edit.Date != tx.PostedDate)
            {
                throw new InvalidOperationException(
                    "This came from a statement, so its date and amount are the bank's. " +
                    "You can change its description, category and note.");
            }
        }

        foreach (var leg in legs)
        {
            // A transfer stays a transfer: sign is direction, it cannot be
            // retyped here.
            var newAmount = view.Kind == LedgerEditKind.Transfer
                ? Math.Sign(leg.Amount) * Math.Round(Math.Abs(edit.Amount), 2)
                : Math.Round(edit.Amount, 2);
            // Only the row being edited takes the new description; the other leg keeps its own.
            var description = leg.Id == tx.Id ? edit.Description : leg.Description;

            await ReplaceIdentityAsync(leg, edit.Date, newAmount, description, ct);
        }

        // Type and category are touched only for plain cash rows. By this point tx.Amount already
        // holds the new amount, so Type follows the edited sign, but only when it was already
        // Debit or Credit.
        if (view.Kind == LedgerEditKind.Cash)
        {
            if (tx.Type is TransactionType.Debit or TransactionType.Credit)
            {
                tx.Type = tx.Amount >= 0 ? TransactionType.Credit : TransactionType.Debit;
            }
            // CategorySource changes only when the category itself changes; clearing the category
            // sets it to None rather than Manual.
            if (tx.CategoryId != edit.CategoryId)
            {
                tx.CategoryId = edit.CategoryId;
                tx.CategorySource = edit.CategoryId is null
                    ? CategorySource.None
                    : CategorySource.Manual;
            }
        }

        // The note is stored on the edited row only, and a blank note is stored as null.
        tx.Notes = Clean(edit.Note);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Entry amounts arrive as positive magnitudes, and LedgerAmount applies the kind's sign.
    /// </summary>
    private async Task UpdateEntryAsync(
        Guid householdId, LedgerEditView view, LedgerEdit edit, CancellationToken ct)
    {
        if (edit.Amount <= 0)
        {
            throw new InvalidOperationException("Enter an amount greater than zero.");
        }

        var tx = await _db.Transactions.FirstAsync(t => t.Id == view.Id, ct);
        var account = await _db.Accounts.FirstAsync(a => a.Id == tx.AccountId, ct);
        // The kind is recomputed from the stored row; the ! relies on the view having classified
        // this same row as an Entry.
        var kind = EntryKindOf(account, tx)!.Value;

        var amount = Math.Round(edit.Amount, 2);
        var description = Clean(edit.Description);
        var label = AccountEntryRouting.Label(kind);

        // A blank description stores the bare label, which NotePart later reads back as an empty
        // note.
        await ReplaceIdentityAsync(
            tx,
            edit.Date,
            LedgerAmount(kind, amount),
            description is null ? label : $"{label}{Dash}{description}",
            ct);

        tx.Notes = Clean(edit.Note);
        await _db.SaveChangesAsync(ct);
        // Runs after the save so the rebuild sees the changed row.
        await EntryBalances.RebuildAsync(_db, account.Id, ct);
    }

    /// <summary>
    /// Serves cash rows, transfers and entries; for a transfer every leg in the group is removed
    /// together.
    /// </summary>
    private async Task DeleteCashAsync(Guid householdId, LedgerEditView view, CancellationToken ct)
    {
        var tx = await _db.Transactions.FirstAsync(t => t.Id == view.Id, ct);

        List<Transaction> legs;
        if (tx.TransferGroupId is { } g)
        {
            legs = await _db.Transactions
                .Where(t => t.HouseholdId == householdId && t.TransferGroupId == g)
                .ToListAsync(ct);
        }
        else
        {
            legs = [tx];
        }

        var rebuild = view.Kind == LedgerEditKind.Entry;

        // Scheduled payments that point at these rows lose their link.
        var ids = legs.Select(l => l.Id).ToList();
        var payments = await _db.ScheduledTransactions
            .Where(p => p.LinkedTransactionId != null && ids.Contains(p.LinkedTransactionId!.Value))
            .ToListAsync(ct);
        foreach (var payment in payments)
        {
            payment.LinkedTransactionId = null;
        }

        // The rows' tax treatments go before the rows themselves.
        var treatments = await _db.TaxTreatments
            .Where(t => t.TransactionId != null && ids.Contains(t.TransactionId!.Value))
            .ToListAsync(ct);
        // The unlinking, the tax-treatment removal and the row removal all commit in the single
        // SaveChangesAsync below.
        _db.TaxTreatments.RemoveRange(treatments);

        _db.Transactions.RemoveRange(legs);
        await _db.SaveChangesAsync(ct);

        // Only an entry row rebuilds its account's balances.
        if (rebuild)
        {
            // tx is still in memory after removal, so its AccountId is still readable.
            await EntryBalances.RebuildAsync(_db, tx.AccountId, ct);
        }
    }

    /// <summary>
    /// Date, amount, hash and occurrence are dedupe identity. A statement row
    /// keeps the hash ingestion gave it; manual and entry rows re-hash. A
    /// changed identity takes the first free occurrence slot.
    /// </summary>
    private async Task ReplaceIdentityAsync(
        Transaction tx, DateOnly date, decimal amount, string description, CancellationToken ct)
    {
        // A blank description becomes "(no description)", so the stored text and its hash are
        // never empty.
        var text = string.IsNullOrWhiteSpace(description) ? "(no description)" : description.Trim();
        // Statement rows keep their ingestion hash. Their date and amount are frozen by
        // UpdateCashAsync, so their identity stays unchanged and their occurrence index is never
        // reassigned.
        var hash = tx.StatementImportId is not null
            ? tx.NormalizedDescriptionHash
            : TransactionDeduplicator.HashDescription(text);
        // Occurrence is reassigned only when date, amount or hash actually differ; an edit to the
        // note alone leaves identity untouched.
        var unchanged = date == tx.PostedDate
            && amount == tx.Amount
            && hash == tx.NormalizedDescriptionHash;

        if (!unchanged)
        {
            // Collects the occurrence indexes already used by other rows in the same account that
            // have the same new date, amount and hash.
            var taken = await _db.Transactions
                .Where(t =>
                    t.AccountId == tx.AccountId &&
                    t.Id != tx.Id &&
                    t.PostedDate == date &&
                    t.Amount == amount &&
                    t.NormalizedDescriptionHash == hash)
                .Select(t => t.OccurrenceIndex)
                .ToListAsync(ct);

            // Picks the lowest unused index. For example, taken {0, 1, 3} gives 2, and an empty
            // list gives 0.
            var free = 0;
            while (taken.Contains(free))
            {
                free++;
            }

            tx.PostedDate = date;
            tx.Amount = amount;
            tx.NormalizedDescriptionHash = hash;
            tx.OccurrenceIndex = free;
        }

        // MerchantKey is recomputed whenever the text changes, whether or not the identity
        // changed.
        if (tx.Description != text)
        {
            tx.Description = text;
            tx.MerchantKey = MerchantKey.From(text);
        }
    }

    // ─────────────────────────────  Trades  ─────────────────────────────

    private async Task<LedgerEditView?> TradeViewAsync(
        Guid householdId, Guid id, CancellationToken ct)
    {
        // The same household filter as the cash view, so another household's trade returns null.
        var trade = await _db.SecurityTransactions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (trade is null)
        {
            return null;
        }

        var account = await _db.Accounts.AsNoTracking()
            .FirstAsync(a => a.Id == trade.AccountId, ct);
        var security = await _db.Securities.AsNoTracking()
            .FirstAsync(s => s.Id == trade.SecurityId, ct);

        // Either a metal account class or a Gold or Silver security makes the row Metal, which
        // Refuse rejects.
        var metal = MetalService.IsMetalClass(account.AssetClass);
        var kind = metal || security.Kind is SecurityKind.Gold or SecurityKind.Silver
            ? LedgerEditKind.Metal
            : LedgerEditKind.Trade;

        string? managedBy = null;
        string? route = null;
        // A funding line takes precedence over a grant vest, and both replace the Metal or Trade
        // kind chosen above.
        if (trade.FundingLineId is { } lineId)
        {
            kind = LedgerEditKind.Managed;

            var propertyId = await _db.FundingLines
                .Where(f => f.Id == lineId)
                .Select(f => f.PropertyId)
                .FirstOrDefaultAsync(ct);
            managedBy = "a payment toward the property";
            // Falls back to the generic assets route when no property id comes back.
            route = propertyId is { } p ? $"assets/property/{p}" : "assets";
        }
        else if (await _db.GrantVests.AnyAsync(
                     v => v.SecurityTransactionId == id || v.TaxSaleTransactionId == id, ct))
        {
            kind = LedgerEditKind.Managed;
            managedBy = "a vest of a stock grant (undo the vest on Stock plans)";
            route = "investments";
        }

        // A trade with price 0 shows its Quantity as the amount; UpdateTradeAsync stores dividends
        // that way. For example, 10 units at 150 show 1500, and a 320 dividend at price 0 shows
        // 320.
        var gross = trade.Price != 0 ? trade.Quantity * trade.Price : trade.Quantity;

        return new LedgerEditView(
            trade.Id,
            LedgerSource.Trade,
            kind,
            account.Name,
            trade.TradeDate,
            gross,
            security.Name,
            null,
            trade.Notes,
            false,
            trade.Type.ToString(),
            trade.Type,
            security.Symbol,
            trade.Quantity,
            trade.Price,
            trade.Fees,
            trade.Currency,
            managedBy,
            route);
    }

    /// <summary>
    /// Every check runs before the tracked trade is modified, so a refused edit leaves the row as
    /// it was.
    /// </summary>
    private async Task UpdateTradeAsync(
        Guid householdId, Guid id, LedgerEdit edit, CancellationToken ct)
    {
        var trade = await _db.SecurityTransactions
            .FirstAsync(t => t.Id == id, ct);

        // A dividend keeps its amount in Quantity, hence the different message.
        if (edit.Quantity <= 0)
        {
            throw new InvalidOperationException(
                trade.Type == TradeType.Dividend ? "Enter an amount greater than zero." : "Enter a quantity greater than zero.");
        }
        if (edit.Price < 0 || edit.Fees < 0)
        {
            throw new InvalidOperationException("A price or fee cannot be negative.");
        }
        // Only buys and sells require a price; other types may carry 0.
        if (trade.Type is TradeType.Buy or TradeType.Sell && edit.Price == 0)
        {
            throw new InvalidOperationException("Enter the price.");
        }

        // The edited values go onto a detached copy, so the replay check cannot leave the tracked
        // row half-changed if it throws.
        var copy = Copy(trade);
        copy.TradeDate = edit.Date;
        copy.Quantity = edit.Quantity;
        copy.Price = trade.Type == TradeType.Dividend ? 0 : edit.Price;
        copy.Fees = edit.Fees;

        // Replays the holdings with this trade swapped for its edited version.
        await EnsureNeverShortAsync(trade, without: trade.Id, with: copy, ct);

        // A rate is fetched only when the date moves and the currency is not INR (compared
        // case-insensitively); a null rate keeps the old one.
        if (edit.Date != trade.TradeDate &&
            !string.Equals(trade.Currency, "INR", StringComparison.OrdinalIgnoreCase))
        {
            trade.FxRateToInr = await _prices.GetFxRateAsync(trade.Currency, "INR", edit.Date, ct)
                ?? trade.FxRateToInr;
        }

        // The tracked row is changed only after every check has passed.
        trade.TradeDate = copy.TradeDate;
        trade.Quantity = copy.Quantity;
        trade.Price = copy.Price;
        trade.Fees = copy.Fees;
        trade.Notes = Clean(edit.Note);

        await _db.SaveChangesAsync(ct);
        // Lot naming runs after the save so it works from the committed trades.
        await StockPlanLots.EnsureNamedAsync(_db, trade.AccountId, ct);
    }

    private async Task DeleteTradeAsync(Guid householdId, Guid id, CancellationToken ct)
    {
        var trade = await _db.SecurityTransactions.FirstAsync(t => t.Id == id, ct);
        // Replays the holdings with this trade removed, refusing the delete if a later sale would
        // be left short.
        await EnsureNeverShortAsync(trade, without: trade.Id, with: null, ct);

        // Its recorded tax lines go with it.
        var treatments = await _db.TaxTreatments
            .Where(t => t.SecurityTransactionId == id)
            .ToListAsync(ct);
        // Tax lines are removed in the same save as the trade.
        _db.TaxTreatments.RemoveRange(treatments);

        _db.SecurityTransactions.Remove(trade);
        await _db.SaveChangesAsync(ct);
        await StockPlanLots.EnsureNamedAsync(_db, trade.AccountId, ct);
    }

    /// <summary>
    /// Replays the account's trades in the security with <paramref name="without"/>
    /// excluded and, when given, <paramref name="with"/> standing in for it; a
    /// replay that sells units not held refuses the change.
    /// </summary>
    private async Task EnsureNeverShortAsync(
        SecurityTransaction trade,
        Guid without,
        SecurityTransaction? with,
        CancellationToken ct)
    {
        // Dividends move no units and are left out. The read is untracked so the list stays
        // independent of the tracked trade.
        var all = await _db.SecurityTransactions.AsNoTracking()
            .Where(t => t.AccountId == trade.AccountId &&
                        t.SecurityId == trade.SecurityId &&
                        t.Type != TradeType.Dividend)
            .ToListAsync(ct);

        // If the current history already fails to replay, the check gives way so that a repairing
        // edit is not blocked.
        if (!Replays(all))
        {
            // Already short before the change: blocking every edit of the
            // stock would trade a refused save for a refused repair.
            return;
        }

        // A dividend copy is never added because dividends play no part in the replay.
        var rows = all.Where(r => r.Id != without).ToList();
        if (with is not null && with.Type != TradeType.Dividend)
        {
            rows.Add(with);
        }

        // The engine's message, minus its trailing period, becomes the reason shown to the user.
        if (!Replays(rows, out var why))
        {
            throw new InvalidOperationException(
                $"That would leave a sale without the units it sold ({why}).");
        }
    }

    private static bool Replays(IEnumerable<SecurityTransaction> rows)
        => Replays(rows, out _);

    /// <summary>
    /// Only ArgumentException and InvalidOperationException count as a failed replay; any other
    /// exception propagates. The reason is null on success.
    /// </summary>
    private static bool Replays(IEnumerable<SecurityTransaction> rows, out string reason)
    {
        try
        {
            FifoLotEngine.Replay(LotEngineKeys.ToLegs(rows));
            reason = null!;
            return true;
        }
        catch (System.ArgumentException ex)
        {
            reason = ex.Message.TrimEnd('.');
            return false;
        }
        catch (System.InvalidOperationException ex)
        {
            reason = ex.Message.TrimEnd('.');
            return false;
        }
    }

    /// <summary>
    /// Detached copy with the persisted identity: the check neither marks the
    /// real row dirty nor has one applied if the check itself throws.
    /// </summary>
    private static SecurityTransaction Copy(SecurityTransaction t)
        => new()
        {
            Id = t.Id,
            HouseholdId = t.HouseholdId,
            AccountId = t.AccountId,
            SecurityId = t.SecurityId,
            TradeDate = t.TradeDate,
            Type = t.Type,
            Quantity = t.Quantity,
            Price = t.Price,
            Fees = t.Fees,
            Taxes = t.Taxes,
            Currency = t.Currency,
            FxRateToInr = t.FxRateToInr,
            LotId = t.LotId,
            AcquiredDate = t.AcquiredDate,
            CostBasisPerShare = t.CostBasisPerShare,
            Term = t.Term,
            ClosesLotId = t.ClosesLotId,
            Relief = t.Relief,
        };

    // ─────────────────────────────  Assets  ─────────────────────────────

    private async Task<LedgerEditView?> AssetViewAsync(
        Guid householdId, Guid id, CancellationToken ct)
    {
        // The same household filter as the other views, so a row from another household returns
        // null.
        var row = await _db.ManualAssetTransactions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (row is null)
        {
            return null;
        }

        var asset = await _db.ManualAssets.AsNoTracking()
            .FirstAsync(a => a.Id == row.ManualAssetId, ct);

        // A payment toward a property is a funding line row; it is changed
        // from the property's own page.
        if (row.FundingLineId is not null)
        {
            // The property is found through the asset's id.
            var propertyId = await _db.Properties
                .Where(p => p.ManualAssetId == asset.Id)
                .Select(p => p.Id)
                .FirstOrDefaultAsync(ct);

            return new LedgerEditView(
                row.Id,
                LedgerSource.AssetAdjustment,
                LedgerEditKind.Managed,
                asset.Name,
                row.Date,
                row.Amount,
                $"{row.Flow} · {asset.Name}",
                null,
                row.Note,
                false,
                row.Flow.ToString(),
                null,
                null,
                0,
                0,
                0,
                null,
                "a payment toward the property",
                propertyId is { } p ? $"assets/property/{p}" : "assets");
        }

        // A Buy flow is labelled "Bought" and any other flow "Sold".
        return new LedgerEditView(
            row.Id,
            LedgerSource.AssetAdjustment,
            LedgerEditKind.AssetFlow,
            asset.Name,
            row.Date,
            row.Amount,
            $"{row.Flow} · {asset.Name}",
            null,
            row.Note,
            false,
            row.Flow == AssetFlow.Buy ? "Bought" : "Sold");
    }

    /// <summary>
    /// Only the amount, date and note change; the flow direction is kept, so a buy stays a buy.
    /// </summary>
    private async Task UpdateAssetFlowAsync(
        Guid householdId, Guid id, LedgerEdit edit, CancellationToken ct)
    {
        if (edit.Amount <= 0)
        {
            throw new InvalidOperationException("Enter an amount greater than zero.");
        }

        var row = await _db.ManualAssetTransactions.FirstAsync(t => t.Id == id, ct);
        var asset = await _db.ManualAssets.FirstAsync(a => a.Id == row.ManualAssetId, ct);

        var amount = Math.Round(edit.Amount, 2);

        // Reverse the old flow at the old date and apply the edited one at
        // the new date.
        await ShiftAssetAsync(asset, row.Date, -Signed(row.Flow, row.Amount), ct);
        // For example, a 1000 buy moved from an earlier date to a later one at 1200: snapshots
        // between the two dates drop by 1000, and snapshots from the later date on net +200. Each
        // shift clamps at zero, so the two steps need not cancel when a value hits zero.
        await ShiftAssetAsync(asset, edit.Date, Signed(row.Flow, amount), ct);

        // The row is changed only after both shifts have been applied to the tracked asset and
        // snapshots.
        row.Date = edit.Date;
        row.Amount = amount;
        row.Note = Clean(edit.Note);
        await _db.SaveChangesAsync(ct);
    }

    private async Task DeleteAssetFlowAsync(Guid householdId, Guid id, CancellationToken ct)
    {
        var row = await _db.ManualAssetTransactions.FirstAsync(t => t.Id == id, ct);
        var asset = await _db.ManualAssets.FirstAsync(a => a.Id == row.ManualAssetId, ct);

        // Removes the flow's effect from the acquisition cost and from snapshots dated on or after
        // the flow.
        await ShiftAssetAsync(asset, row.Date, -Signed(row.Flow, row.Amount), ct);

        _db.ManualAssetTransactions.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A buy adds to cost and any other flow subtracts; callers negate the result to reverse a
    /// flow.
    /// </summary>
    private static decimal Signed(AssetFlow flow, decimal amount)
        => flow == AssetFlow.Buy ? amount : -amount;

    /// <summary>
    /// Moves the asset's acquisition cost by <paramref name="delta"/>, and every
    /// valuation snapshot dated <paramref name="from"/> or later by the same
    /// amount; neither goes below zero.
    /// </summary>
    private async Task ShiftAssetAsync(
        ManualAsset asset, DateOnly from, decimal delta, CancellationToken ct)
    {
        // A zero delta skips the snapshot query entirely.
        if (delta == 0)
        {
            return;
        }
        // A missing cost counts as 0. For example, a cost of 300 with a delta of -500 becomes 0.
        asset.AcquisitionCost = Math.Max(0, (asset.AcquisitionCost ?? 0) + delta);

        // Snapshots dated before from keep their value.
        var later = await _db.ValuationSnapshots
            .Where(v => v.ManualAssetId == asset.Id && v.AsOfDate >= from)
            .ToListAsync(ct);
        foreach (var snap in later)
        {
            snap.Value = Math.Max(0, snap.Value + delta);
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
