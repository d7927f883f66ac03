using TeldaRex.Domain.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Linq;
using System.Collections.Generic;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.StockPlans;

namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>
/// Writes an extracted stock/ESPP statement into the (equity) account. Idempotent: a
/// re-run skips trades already recorded (same security + date + type + quantity + price) and
/// adds a valuation snapshot when the statement gives both a value and a valuation date.
/// </summary>
public sealed class EquityCommitService : IEquityCommitService
{
    private ITeldaRexDbContext _db;
    private IPriceClient _prices;

    public EquityCommitService(ITeldaRexDbContext db, IPriceClient prices)
    {
        _db = db;
        _prices = prices;
    }

    private const string BaseCurrency = "INR";

    public async Task<EquityCommitReport> CommitAsync(Guid householdId, Guid accountId, ExtractedPortfolioStatement statement, CancellationToken ct = default, Guid? importId = null)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new InvalidOperationException($"Account {accountId} not found.");

        // Value point: write a snapshot only when the statement provided BOTH a date and a value
        // and no identical snapshot exists; either missing → skip the snapshot (the trades are
        // still written).
        if (statement.AccountValue is { } value && statement.ValuationDate is { } asOf)
        {
            // The match is exact on date and value, so a different value on the same date adds a
            // second snapshot.
            var existing = await _db.ValuationSnapshots.AnyAsync(v => v.AccountId == accountId && v.AsOfDate == asOf && v.Value == value, ct);
            if (!existing)
                _db.ValuationSnapshots.Add(new ValuationSnapshot
                {
                    HouseholdId = householdId,
                    AccountId   = accountId,
                    AsOfDate    = asOf,
                    Value       = value,
                    Currency    = account.Currency,
                    Source      = Domain.Enums.ValuationSource.Statement,
                });
        }

        var tradeRows = statement.Trades.Where(t => t.Kind is EquityRowKind.Trade).ToList();
        if (tradeRows.Count == 0)
        {
            // No trade rows: just mark the import committed.
            await MarkCommittedAsync(importId, accountId, ct);
            // Saving is still needed because a valuation snapshot may have been added above.
            await _db.SaveChangesAsync(ct);
            return new EquityCommitReport(0, 0, 0);
        }

        var securities = await _db.Securities.ToListAsync(ct);
        // Preload the account's existing ledger for the skip check. Keyed on all 5 fields so
        // distinct same-day same-qty trades at different prices stay distinct.
        var existingTrades = await _db.SecurityTransactions
            .Where(s => s.AccountId == accountId)
            .ToListAsync(ct);
        // GroupBy before ToDictionary keeps the first row when the ledger already holds identical
        // rows, so duplicate keys don't throw.
        var existingKeys = existingTrades
            .GroupBy(x => (x.SecurityId, x.TradeDate, x.Type, x.Quantity, x.Price))
            .ToDictionary(g => g.Key, g => g.First());

        int created = 0, skipped = 0, secsCreated = 0;
        // Old lot names replaced by the statement's lot name, so sells closing them can be relinked.
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        // FX to INR per trade date, fetched once per currency over the trades' date range.
        var fx = await BuildFxAsync(tradeRows, ct);
        foreach (var t in tradeRows)
        {
            // Match against the existing securities by ISIN (canonical) or ticker.
            Security? sec = null;
            if (!string.IsNullOrWhiteSpace(t.Isin))
                sec = securities.FirstOrDefault(s => s.Isin == t.Isin);
            if (sec is null && !string.IsNullOrWhiteSpace(t.Symbol))
                sec = securities.FirstOrDefault(s => s.Symbol == t.Symbol);
            if (sec is null)
            {
                sec = new Security
                {
                    Symbol   = t.Symbol ?? t.Isin ?? t.SecurityName ?? "UNKNOWN",
                    Name     = t.SecurityName ?? t.Symbol ?? t.Isin ?? "Unknown security",
                    Isin     = t.Isin,
                    Kind     = Domain.Enums.SecurityKind.Equity,
                    Currency = t.Currency,
                };
                _db.Securities.Add(sec);
                // Adding the security to the local list lets later rows in this statement match it
                // instead of creating a second one.
                securities.Add(sec);
                secsCreated++;
            }

            // Skip row already recorded (exact dup: security + date + qty + price + type).
            var key = (sec.Id, t.TradeDate, t.Type, t.Quantity, t.Price);
            if (existingKeys.TryGetValue(key, out var dupRow))
            {
                // A recorded row without a lot, or with an auto-generated lot name, takes the
                // statement's real lot name; sells closing the old name are relinked below.
                var lotId = Trim(t.LotId);
                if (lotId is not null
                    && (dupRow.LotId is null
                        || (!StockPlanLots.IsAutoName(lotId) && StockPlanLots.IsAutoName(dupRow.LotId) && dupRow.LotId != lotId)))
                {
                    var old = dupRow.LotId;
                    // A rename is recorded only when there was an old name for closing rows to
                    // point at.
                    if (old is not null) renamed[old] = lotId;
                    ApplyLot(dupRow, t);
                }
                skipped++;
                continue;
            }

            var trade = new SecurityTransaction
            {
                HouseholdId   = householdId,
                AccountId     = accountId,
                SecurityId    = sec.Id,
                TradeDate     = t.TradeDate,
                Type          = t.Type,
                Quantity      = t.Quantity,
                Price         = t.Price,
                Fees          = t.Fees,
                Taxes         = t.Taxes,
                Currency      = t.Currency,
                FxRateToInr   = FxFor(t, fx),
                Notes         = t.Notes
            };
            ApplyLot(trade, t);
            _db.SecurityTransactions.Add(trade);
            // Registering the new row's key makes a repeat of the same row later in this statement
            // count as skipped.
            existingKeys[key] = trade;
            created++;
        }

        // Only rows loaded before this run are relinked. Rows added in this run already carry the
        // statement's closing lot through ApplyLot.
        foreach (var closing in existingTrades.Where(h => h.ClosesLotId is not null && renamed.ContainsKey(h.ClosesLotId!)))
            closing.ClosesLotId = renamed[closing.ClosesLotId!];

        await MarkCommittedAsync(importId, accountId, ct);
        // Saved before lot naming and vest matching run on the same context.
        await _db.SaveChangesAsync(ct);

        // Name the account's lots, then match vests to grants.
        await StockPlanLots.EnsureNamedAsync(_db, accountId, ct);
        await GrantVestMatcher.MatchAsync(_db, accountId, ct);

        return new EquityCommitReport(created, skipped, secsCreated);
    }

    /// <summary>
    /// Adds a single equity trade by hand. Mirrors CommitAsync's per-row write: matches
    /// the security by ISIN → ticker (creating it if new), records an account-scoped SecurityTransaction.
    /// <para><b>INR is the base currency</b> (<see cref="BaseCurrency"/>), matching CommitAsync: a supplied
    /// <paramref name="fxRateToInr"/> is used as given; otherwise an INR trade gets 1 and a foreign trade's
    /// FX to INR on the trade date is fetched from the price service.</para>
    /// </summary>
    public async Task<Guid> AddTradeAsync(Guid householdId, Guid accountId, string symbol, string? name, string? isin,
        string currency, DateOnly tradeDate, TradeType type, decimal quantity, decimal price, decimal fees,
        decimal? fxRateToInr, Domain.Enums.SecurityKind kind = Domain.Enums.SecurityKind.Equity, CancellationToken ct = default,
        string? closesLotId = null, Domain.Enums.LotRelief relief = Domain.Enums.LotRelief.Fifo, string? note = null)
    {
        if (await _db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, ct) is null)
            throw new InvalidOperationException($"Account {accountId} not found.");

        // A blank currency means INR, and anything else is normalised, e.g. " usd" becomes "USD".
        currency = string.IsNullOrWhiteSpace(currency) ? BaseCurrency : currency.Trim().ToUpperInvariant();

        Security? sec = null;
        if (!string.IsNullOrWhiteSpace(isin)) sec = await _db.Securities.FirstOrDefaultAsync(s => s.Isin == isin, ct);
        if (sec is null) sec = await _db.Securities.FirstOrDefaultAsync(s => s.Symbol == symbol, ct);
        if (sec is null)
        {
            sec = new Security
            {
                Symbol   = string.IsNullOrWhiteSpace(symbol) ? (isin ?? name!) : symbol,
                Name     = string.IsNullOrWhiteSpace(name) ? symbol : name!,
                Isin     = isin,
                Kind     = kind,
                Currency = currency,
            };
            _db.Securities.Add(sec);
        }

        // fx: the supplied rate if any; else 1 for INR, or the trade-date→INR rate from the price service.
        decimal? fx = fxRateToInr ?? (string.Equals(currency, BaseCurrency, StringComparison.OrdinalIgnoreCase)
            ? (decimal?)1m
            : await _prices.GetFxRateAsync(currency, BaseCurrency, tradeDate, ct));

        var trade = new SecurityTransaction
        {
            HouseholdId = householdId,
            AccountId   = accountId,
            SecurityId  = sec.Id,
            TradeDate   = tradeDate,
            Type        = type,
            Quantity    = quantity,
            Price       = price,
            Fees        = fees,
            Currency    = currency,
            FxRateToInr = fx,
            Notes       = note ?? "Manual",
        };
        if (type == TradeType.Sell)
        {
            trade.ClosesLotId = string.IsNullOrWhiteSpace(closesLotId) ? null : closesLotId;
            // Naming a lot overrides the requested relief with SpecificId. Buys keep no closing
            // lot and the default relief.
            trade.Relief = trade.ClosesLotId is null ? relief : Domain.Enums.LotRelief.SpecificId;
        }
        _db.SecurityTransactions.Add(trade);
        await _db.SaveChangesAsync(ct);
        // Only lot naming runs here; vest-to-grant matching is not repeated for a manual trade.
        await StockPlanLots.EnsureNamedAsync(_db, accountId, ct);
        return trade.Id;
    }

    // ── RSU/ESPP lot identity ──────────────────────────────

    /// <summary>Stamps a row with its lot identity, acquisition details and the lot it closes.</summary>
    private static void ApplyLot(SecurityTransaction row, ExtractedTrade t)
    {
        row.LotId = Trim(t.LotId);
        row.AcquiredDate = t.AcquiredDate;
        row.CostBasisPerShare = t.CostBasisPerShare;
        // A missing term falls back to the enum's default value.
        row.Term = t.Term ?? default;
        row.ClosesLotId = Trim(t.ClosesLotId);
        // Naming a closed lot forces specific-identification relief.
        if (row.ClosesLotId is not null)
            row.Relief = Domain.Enums.LotRelief.SpecificId;
    }

    /// <summary>
    /// A blank value becomes null. Otherwise the value is trimmed and capped at 64 characters, e.g.
    /// "  L-12 " gives "L-12" and a 70-character name keeps its first 64.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(64, s.Trim().Length)];

    // ── FX backfill ──────────────────────────

    private async Task<Dictionary<string, List<(DateOnly D, decimal R)>>> BuildFxAsync(List<ExtractedTrade> rows, CancellationToken ct)
    {
        var result = new Dictionary<string, List<(DateOnly, decimal)>>();
        // Currencies are grouped upper-cased, so "usd" and "USD" share one series fetch. Blank
        // currencies are never fetched.
        foreach (var g in rows.Where(t => !string.Equals(t.Currency, BaseCurrency, StringComparison.OrdinalIgnoreCase)
                                          && !string.IsNullOrWhiteSpace(t.Currency))
                               .GroupBy(t => t.Currency.ToUpperInvariant()))
        {
            // The range starts seven days early so that a trade on a weekend or holiday still has
            // an earlier rate to fall back on.
            var from = g.Min(t => t.TradeDate).AddDays(-7); // cover a weekend/holiday trade date
            var to = g.Max(t => t.TradeDate);
            var snaps = await _prices.GetFxSeriesAsync(g.Key, BaseCurrency, from, to, ct);
            result[g.Key] = snaps.Where(s => s.Date.HasValue && s.Rate.HasValue)
                .Select(s => (s.Date!.Value, s.Rate!.Value))
                .OrderBy(x => x.Item1)
                .ToList();
        }
        return result;
    }

    private static decimal? FxFor(ExtractedTrade t, Dictionary<string, List<(DateOnly D, decimal R)>> fx)
    {
        if (string.Equals(t.Currency, BaseCurrency, StringComparison.OrdinalIgnoreCase)) return 1m;
        // A blank currency, or one whose series came back empty, stores a null rate rather than
        // failing the row.
        if (!fx.TryGetValue(t.Currency.ToUpperInvariant(), out var s) || s.Count == 0) return null;
        decimal? best = null;
        foreach (var (d, r) in s)
        {
            // The series is sorted ascending (see BuildFxAsync), so the first later date ends the
            // scan.
            if (d > t.TradeDate) break;
            best = r;
        }
        // Uses the last rate dated on or before the trade date. If the trade predates the whole
        // series, the earliest rate is used instead. Example: with rates on day 3 (83.1) and day 5
        // (83.4), a day-4 trade gets 83.1 and a day-1 trade also gets 83.1.
        return best ?? s[0].R;
    }

    /// <summary>Marks the staging StatementImport committed (keeps the row as an audit trail).</summary>
    private async Task MarkCommittedAsync(Guid? importId, Guid accountId, CancellationToken ct)
    {
        // A missing or unknown import id makes this a no-op.
        if (importId is not Guid id) return;
        var imp = await _db.StatementImports.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (imp is null) return;
        imp.Status = Domain.Enums.ImportStatus.Committed;
        imp.AccountId = accountId;
        imp.RawExtractionJson = null; // purge staging payload; audit row keeps identity
    }
}
