using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// The running balances of entry accounts (the books <see cref="AccountEntryRouting"/> gives the
/// balance form: deposits, schemes, policies and loans), kept as the account's
/// <see cref="ValuationSnapshot"/>s. The balance on a date is the opening balance plus every
/// posting up to that date, so a rebuild can be run again and comes out the same.
/// </summary>
public static class EntryBalances
{
    /// <summary>Whether the account's page offers the balance form, so its balances come from its postings.</summary>
    public static bool IsEntryAccount(Account account) =>
        AccountEntryRouting.FormFor(account.Type, account.AssetClass) == EntryForm.Balance;

    /// <summary>What went into the account: the opening balance plus every posting except the
    /// interest it earned.</summary>
    public static decimal Invested(Account account, IEnumerable<Transaction> postings) =>
        account.OpeningBalance + postings
            .Where(t => AccountEntryRouting.KindOf(account.Type, account.AssetClass, t.Description)
                        != AccountEntryKind.InterestCredited)
            .Sum(t => t.Amount);

    /// <summary>
    /// Writes the balance on each posting date and re-marks every other snapshot the account has,
    /// so a moved or deleted posting leaves no stale value. A statement's snapshot is the bank's
    /// figure and is left as it is. Reads from the database, so pending changes must be saved first.
    /// </summary>
    public static async Task RebuildAsync(ITeldaRexDbContext db, Guid accountId, CancellationToken ct = default)
    {
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return;
        var postings = await db.Transactions.Where(t => t.AccountId == accountId)
            .Select(t => new { t.PostedDate, t.Amount }).ToListAsync(ct);
        var snapshots = await db.ValuationSnapshots.Where(v => v.AccountId == accountId).ToListAsync(ct);

        var dates = postings.Select(p => p.PostedDate).Distinct().ToList();
        // With nothing posted and nothing on file, the opening balance still shows, dated today as
        // an opening snapshot would be.
        if (dates.Count == 0 && snapshots.Count == 0 && account.OpeningBalance != 0)
            dates.Add(DateOnly.FromDateTime(DateTime.Today));
        // A date that already has a snapshot, a statement's included, gets no second one.
        foreach (var date in dates.Where(d => snapshots.All(v => v.AsOfDate != d)).ToList())
        {
            var added = new ValuationSnapshot
            {
                HouseholdId = account.HouseholdId, AccountId = accountId, AsOfDate = date,
                Currency = account.Currency, Source = ValuationSource.Manual,
            };
            db.ValuationSnapshots.Add(added);
            snapshots.Add(added);
        }
        foreach (var v in snapshots.Where(v => v.Source != ValuationSource.Statement))
            v.Value = account.OpeningBalance + postings.Where(p => p.PostedDate <= v.AsOfDate).Sum(p => p.Amount);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Rebuilds every entry account in every household, each saved on its own.</summary>
    public static async Task RebuildAllAsync(ITeldaRexDbContext db, CancellationToken ct = default)
    {
        var accounts = await db.Accounts.ToListAsync(ct);
        foreach (var account in accounts.Where(IsEntryAccount))
            await RebuildAsync(db, account.Id, ct);
    }
}
