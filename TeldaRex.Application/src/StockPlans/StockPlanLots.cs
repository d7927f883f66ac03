using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.StockPlans;

/// <summary>The tax lots of a stock-plan (RSU/ESPP) account.</summary>
/// <remarks>
/// In a <see cref="AccountType.RsuAccount"/> or <see cref="AccountType.EsppAccount"/>
/// account every acquisition starts a lot. A lot with no name, or with a name derived
/// automatically, is given a serial name from its position; a name typed by hand is kept.
/// </remarks>
public static class StockPlanLots
{
    /// <summary>
    /// Matches only the shapes this code or earlier automatic naming produces; anything else counts
    /// as typed by hand and is never renamed.
    /// </summary>
    private static readonly Regex AutoName = new(
        @"^(LOT-\d+|(VEST|ESPP|LOT)-\d{4}-\d{2}-\d{2}(-\d+)?)$",
        RegexOptions.CultureInvariant);

    /// <summary>Whether an account's rows carry lots at all.</summary>
    public static bool IsStockPlan(AccountType type) =>
        type is AccountType.RsuAccount or AccountType.EsppAccount;

    /// <summary>
    /// The transaction type a page records when asked to save an ACQUISITION — the
    /// account's vest or its purchase — rather than the sale that closes one.
    /// </summary>
    public static TradeType AcquisitionFor(AccountType type) => type switch
    {
        AccountType.RsuAccount => TradeType.VestRsu,
        AccountType.EsppAccount => TradeType.EsppPurchase,
        _ => TradeType.Buy,
    };

    /// <summary>Whether this lot id was derived automatically rather than typed by the person.</summary>
    public static bool IsAutoName(string lotId) => AutoName.IsMatch(lotId);

    /// <summary>
    /// The fallback serial name for one lot.
    /// </summary>
    public static string SerialName(int position) => $"LOT-{position}";

    /// <summary>
    /// How a log labels a lot.
    /// </summary>
    /// <remarks>
    /// A serial name earns its place in storage but tells nobody anything on screen, so it
    /// reads as what it means. Any other name reads as typed.
    /// </remarks>
    public static string Label(string lotId)
    {
        // "LOT-7" reads as "Lot 7"; "LOT-x" fails to parse and is shown as stored.
        if (lotId.StartsWith("LOT-", StringComparison.Ordinal) &&
            int.TryParse(lotId.AsSpan(4), out var position))
        {
            return $"Lot {position}";
        }

        // A bare number reads as a number.
        if (lotId.Length > 0 && lotId.All(char.IsAsciiDigit))
        {
            // An empty id is kept from this branch, since All is true on an empty string.
            return $"#{lotId}";
        }

        return lotId;
    }

    private static bool IsAcquisition(TradeType type) =>
        type is TradeType.Buy or TradeType.TransferIn or TradeType.VestRsu or TradeType.EsppPurchase;

    /// <summary>
    /// Give every acquisition a date and every lot a name.
    /// </summary>
    /// <remarks>
    /// The order is the only thing that decides the serial numbers: by the date the
    /// shares were taken on — the acquisition date where there is one, the trade date
    /// where there is not — then by trade date and by id, so reloading the page never
    /// changes what a lot is called.
    ///
    /// A lot that already has a real name MUST be left alone: it is what the person
    /// decided.
    /// </remarks>
    public static async Task<int> EnsureNamedAsync(ITeldaRexDbContext db, Guid accountId, CancellationToken ct = default)
    {
        var account = await db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId, ct);

        // A missing or non-stock-plan account is a no-op, and nothing is saved.
        if (account is null || !IsStockPlan(account.Type))
        {
            return 0;
        }

        var rows = await db.SecurityTransactions
            .Where(t => t.AccountId == accountId)
            .ToListAsync(ct);

        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        var position = 0;

        // Sales are left out of the count, so only acquisitions advance the serial position; lot 3
        // is the third acquisition in this order, whatever sales fall between.
        foreach (var row in rows
            .Where(r => IsAcquisition(r.Type))
            .OrderBy(r => r.AcquiredDate ?? r.TradeDate)
            .ThenBy(r => r.TradeDate)
            .ThenBy(r => r.Id))
        {
            position++;

            // Every acquisition carries a date: the acquired date when there is one,
            // else the trade date.
            row.AcquiredDate ??= row.TradeDate;

            var lotId = row.LotId;
            // A hand-typed name is kept, but its position is still counted, so later lots keep
            // their serial numbers.
            if (!string.IsNullOrEmpty(lotId) && !IsAutoName(lotId))
            {
                continue;
            }

            var name = SerialName(position);

            // Only real changes are recorded, so the returned count is the number of lots whose
            // name changed, not the number of lots.
            if (row.LotId != name)
            {
                // Keyed by the lot id the row had before renaming, so sales that still point at
                // the old name can be found below; this must run before LotId is overwritten.
                renamed[LotEngineKeys.LotIdOf(row)] = name;
                row.LotId = name;
            }
        }

        // A sale that closes a lot renamed out from under it; keep the pointer true.
        foreach (var row in rows.Where(r => r.ClosesLotId is not null && renamed.ContainsKey(r.ClosesLotId)))
        {
            // Runs after every acquisition is named, so a sale dated before its lot's rename is
            // still caught.
            row.ClosesLotId = renamed[row.ClosesLotId!];
        }

        // Also saves the AcquiredDate fills, which can change even when no lot is renamed.
        await db.SaveChangesAsync(ct);

        return renamed.Count;
    }

    /// <summary>
    /// Name the lots on every stock-plan account.
    /// </summary>
    /// <returns>The number of lots renamed.</returns>
    public static async Task<int> BackfillAsync(ITeldaRexDbContext db, CancellationToken ct = default)
    {
        // Only accounts that have at least one transaction are visited; empty stock-plan accounts
        // have nothing to name.
        var accounts = await db.SecurityTransactions
            .Where(t => t.Account.Type == AccountType.RsuAccount || t.Account.Type == AccountType.EsppAccount)
            .Select(t => t.AccountId)
            .Distinct()
            .ToListAsync(ct);

        var total = 0;
        foreach (var accountId in accounts)
        {
            // Runs one account at a time on the shared context; each call saves its own changes.
            total += await EnsureNamedAsync(db, accountId, ct);
        }

        return total;
    }
}
