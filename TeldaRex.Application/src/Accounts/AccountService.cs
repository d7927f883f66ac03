using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

public sealed class AccountService : IAccountService
{
    private readonly ITeldaRexDbContext _db;

    public AccountService(ITeldaRexDbContext db) => _db = db;

    public async Task<IReadOnlyList<AccountSummary>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        // Bounded reads, merged in memory: every account, then its snapshots and its
        // summed transactions, grouped per account — never one query per row.
        var accounts = await _db.Accounts.Where(a => a.HouseholdId == householdId).OrderBy(a => a.Name)
            .Select(a => new
            {
                a.Id,
                a.Name,
                a.Type,
                a.AssetClass,
                a.MaskedNumber,
                a.Currency,
                a.CreditLimit,
                a.MemberId,
                HolderName = a.Member != null ? a.Member.DisplayName : null,
                HolderIsSelf = a.Member != null && a.Member.Relationship == RelationshipType.Self,
                InstitutionName = a.Institution != null ? a.Institution.DisplayName : null,
            })
            .ToListAsync(ct);

        // With no accounts, the snapshot and transaction queries are skipped.
        if (accounts.Count == 0) { return Array.Empty<AccountSummary>(); }
        var ids = accounts.Select(a => a.Id).ToList();

        // Every statement the accounts have on file, oldest first, so each one's series
        // can be read off directly.
        var snapshotRows = await _db.ValuationSnapshots
            .Where(v => v.AccountId != null && ids.Contains(v.AccountId.Value))
            .Select(v => new { AccountId = v.AccountId!.Value, v.AsOfDate, v.Id, v.Value })
            .ToListAsync(ct);
        // Id breaks ties between snapshots on the same date so the order, and with it the last
        // value used as the latest balance, is stable between calls.
        var snapshots = snapshotRows
            .GroupBy(v => v.AccountId)
            .ToDictionary(g => g.Key,
                g => g.OrderBy(v => v.AsOfDate).ThenBy(v => v.Id).Select(v => v.Value).ToList());

        // Only cash/vault accounts and cards carry a transaction-derived figure, so only
        // they are summed.
        var txnAccountIds = accounts
            .Where(a => a.AssetClass == AssetClass.Cash
                        || a.Type == AccountType.CreditCard)
            .Select(a => a.Id)
            .ToHashSet();

        // With no cash or card accounts the transaction query is skipped entirely, and an empty
        // map makes every lookup below return zero.
        var txnBalance = txnAccountIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.Transactions
                .Where(t => txnAccountIds.Contains(t.AccountId))
                .GroupBy(t => t.AccountId)
                .Select(g => new { AccountId = g.Key, Balance = g.Sum(t => t.Amount) })
                .ToListAsync(ct)).ToDictionary(x => x.AccountId, x => x.Balance);

        return accounts.Select(a =>
        {
            var isCash = a.AssetClass == AssetClass.Cash;
            var isCard = a.Type == AccountType.CreditCard;
            // Accounts with no transactions, or not summed at all, read as 0m here rather than
            // missing.
            var txn = txnBalance.GetValueOrDefault(a.Id);
            var series = snapshots.GetValueOrDefault(a.Id);
            return new AccountSummary(
                a.Id, a.Name, a.Type, a.AssetClass, a.MaskedNumber,
                series is { Count: > 0 } ? (decimal?)series[^1] : null,
                a.Currency,
                isCash ? txn : 0m,
                a.MemberId,
                a.HolderIsSelf ? "Me" : a.HolderName,
                a.InstitutionName,
                a.CreditLimit,
                // A card's debt is the owed side of its running net; a credit balance owes nothing.
                isCard ? Math.Max(0m, -txn) : 0m,
                // Trend: the polyline behind the list's sparkline is every statement
                // balance this account has on file, oldest first. Only when there's a
                // past to draw — a lone statement is a point, not a line.
                series is { Count: > 1 } ? series.TakeLast(12).ToList() : null);
        }).ToList();
    }

    /// <summary>
    /// The household account an extraction belongs to — the one with the same institution
    /// and masked number. Exact masked number first, then last four; accounts without a
    /// number never match. Null on no match — a new account is the operator's call, never
    /// this one's.
    /// </summary>
    public async Task<Guid?> FindMatchAsync(Guid householdId, string? accountNumber,
        string? institutionCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accountNumber)) { return null; }
        // One bounded read — a household's accounts are a handful, so comparing in
        // memory (masks differ in case and masking style, which SQL can't normalize
        // portably) costs nothing.
        var candidates = await _db.Accounts.Where(a => a.HouseholdId == householdId)
            .Select(a => new { a.Id, a.MaskedNumber, a.InstitutionId })
            .ToListAsync(ct);
        if (candidates.Count == 0) { return null; }
        var wanted = accountNumber.Trim();
        // Exact comparison trims only the stored mask and ignores case, so "xx1234" and "XX1234 "
        // both match the wanted "XX1234". The first hit in household order wins; a duplicate mask
        // is never disambiguated here.
        var exact = candidates.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.MaskedNumber)
                                                   && string.Equals(a.MaskedNumber.Trim(), wanted,
                                                       StringComparison.OrdinalIgnoreCase));
        if (exact != null) { return exact.Id; }
        // Last-four fallback compares only the final four digits after stripping everything else,
        // so "XXXX-1234" and "****1234" both reduce to "1234".
        var wantedLast4 = Last4(wanted);
        // A wanted number with fewer than four digits has nothing to fall back on, so a failed
        // exact match ends the search.
        if (wantedLast4 == null) { return null; }
        // With no institution code the first account whose last four agree is taken, even if
        // another institution's account shares those digits.
        if (institutionCode == null)
        {
            return candidates.FirstOrDefault(a => Last4(a.MaskedNumber) == wantedLast4)?.Id;
        }
        var institutionId = await _db.Institutions.Where(i => i.Code == institutionCode)
            .Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct);
        // A code that names no known institution means no fallback match at all, rather than a
        // match ignoring the institution.
        if (institutionId == null) { return null; }
        // Candidates with a null institution never equal a found id, so they are excluded from an
        // institution-scoped match.
        return candidates.FirstOrDefault(a => Last4(a.MaskedNumber) == wantedLast4
                                              && a.InstitutionId == institutionId)?.Id;
    }

    /// <summary>
    /// An extraction was filed under this account, so the account learns the identity
    /// named on it. Fills only what is blank (the operator's own entry is never
    /// overwritten).
    /// </summary>
    public async Task LearnIdentityAsync(Guid householdId, Guid id, string? maskedNumber,
        string? institutionCode, CancellationToken ct = default)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == id, ct);
        // An unknown id, or one in another household, is ignored silently rather than thrown.
        if (account == null) { return; }
        var changed = false;
        if (string.IsNullOrWhiteSpace(account.MaskedNumber) && !string.IsNullOrWhiteSpace(maskedNumber))
        {
            account.MaskedNumber = maskedNumber.Trim();
            changed = true;
        }
        // An institution code that matches nothing leaves the institution blank and does not count
        // as a change.
        if (account.InstitutionId == null && institutionCode != null)
        {
            var institutionId = await _db.Institutions.Where(i => i.Code == institutionCode)
                .Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct);
            if (institutionId != null)
            {
                account.InstitutionId = institutionId;
                changed = true;
            }
        }
        // Nothing is saved unless a blank field was actually filled.
        if (changed) { await _db.SaveChangesAsync(ct); }
    }

    private static string? Last4(string? s)
    {
        if (string.IsNullOrEmpty(s)) { return null; }
        // Non-digits are dropped before taking the tail, so "AB12-34CD" yields "1234". Fewer than
        // four digits, an empty string or null gives null, and null never equals a wanted value
        // here.
        var digits = new string(s.Where(char.IsDigit).ToArray());
        return digits.Length >= 4 ? digits[^4..] : null;
    }

    public async Task<AccountDetail?> GetAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        return await _db.Accounts.Where(a => a.HouseholdId == householdId && a.Id == id)
            .Select(a => new AccountDetail(
                a.Id, a.Name, a.Type, a.AssetClass, a.MaskedNumber, a.OpeningBalance, a.Currency,
                _db.Transactions.Count(t => t.AccountId == a.Id), a.MemberId,
                a.CreditLimit,
                new CardTerms(a.StatementDayOfMonth, a.PaymentDueDayOfMonth, a.InterestRateApr)))
            .FirstOrDefaultAsync(ct);
    }

    public async Task<Guid> CreateAsync(Guid householdId, string name, AccountType type, AssetClass assetClass,
        string? maskedNumber, string? institutionCode, decimal openingBalance = 0m, string currency = "INR",
        Guid? memberId = null, decimal? creditLimit = null, CardTerms? card = null, CancellationToken ct = default)
    {
        // The institution is optional, and an unknown code simply leaves it unset — a
        // custom account still gets saved, just without a logo.
        var institutionId = institutionCode is null
            ? null
            : await _db.Institutions.Where(i => i.Code == institutionCode).Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct);

        var account = new Account
        {
            HouseholdId = householdId,
            Name = name,
            Type = type,
            AssetClass = AccountClassRules.Enforce(type, assetClass),
            MaskedNumber = maskedNumber,
            OpeningBalance = openingBalance,
            Currency = string.IsNullOrWhiteSpace(currency) ? "INR" : currency,
            InstitutionId = institutionId,
            MemberId = memberId,
            // A limit means something only on a card; null-out a stray one on any other
            // type so it can't ride a later change of type.
            CreditLimit = type == AccountType.CreditCard ? creditLimit : null,
            IconKey = IconFor(type),
        };
        ApplyCardTerms(account, type, card);

        _db.Accounts.Add(account);
        // This runs before saving so the snapshot removal and insert commit in the same
        // SaveChanges as the account itself.
        await SyncOpeningSnapshotAsync(householdId, account, ct);
        await _db.SaveChangesAsync(ct);
        // The rebuild is called only after the save, once the account's row and id are persisted.
        if (EntryBalances.IsEntryAccount(account)) { await EntryBalances.RebuildAsync(_db, account.Id, ct); }
        return account.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid id, string name, AccountType type, AssetClass assetClass,
        string? maskedNumber, decimal openingBalance, string currency, Guid? memberId = null,
        decimal? creditLimit = null, CardTerms? card = null, CancellationToken ct = default)
    {
        // Scoping by household as well as id means another household's account reads as not found.
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == id, ct)
                      ?? throw new InvalidOperationException("Account not found.");

        account.Name = name;
        account.Type = type;
        account.AssetClass = AccountClassRules.Enforce(type, assetClass);
        account.MaskedNumber = maskedNumber;
        account.OpeningBalance = openingBalance;
        account.Currency = string.IsNullOrWhiteSpace(currency) ? "INR" : currency;
        account.MemberId = memberId;
        account.CreditLimit = type == AccountType.CreditCard ? creditLimit : null;
        account.IconKey = IconFor(type);
        ApplyCardTerms(account, type, card);
        await SyncOpeningSnapshotAsync(householdId, account, ct);
        await _db.SaveChangesAsync(ct);
        if (EntryBalances.IsEntryAccount(account)) { await EntryBalances.RebuildAsync(_db, account.Id, ct); }
    }

    // The opening balance is kept as a visible valuation point in the account's snapshot
    // series. This keeps exactly one Source==Opening snapshot per account, tracking
    // OpeningBalance, and refuses to clobber a statement value someone has since recorded.
    private async Task SyncOpeningSnapshotAsync(Guid householdId, Account account, CancellationToken ct)
    {
        // Entry accounts get their balances from the rebuild instead, so they keep no opening
        // snapshot.
        if (EntryBalances.IsEntryAccount(account)) { return; }
        var hasRealSnapshot = await _db.ValuationSnapshots
            .AnyAsync(v => v.AccountId == account.Id && v.Source == ValuationSource.Statement, ct);
        // Once any statement snapshot exists, the opening snapshot is left exactly as it is, even
        // if OpeningBalance has since changed.
        if (hasRealSnapshot) { return; }

        var existing = await _db.ValuationSnapshots
            .Where(v => v.AccountId == account.Id && v.Source == ValuationSource.Opening).ToListAsync(ct);
        // All existing opening snapshots are dropped and at most one is re-added, which collapses
        // any duplicates to a single one.
        _db.ValuationSnapshots.RemoveRange(existing);

        // A zero opening balance leaves no opening snapshot, so an account with zero opening and
        // no statements has no latest balance in the list.
        if (account.OpeningBalance != 0)
        {
            _db.ValuationSnapshots.Add(new ValuationSnapshot
            {
                HouseholdId = householdId,
                AccountId = account.Id,
                AsOfDate = DateOnly.FromDateTime(DateTime.Today),
                Value = account.OpeningBalance,
                Currency = account.Currency,
                Source = ValuationSource.Opening,
            });
        }
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == id, ct);
        // The household filter makes an account of another household report false, just like a
        // missing one.
        if (account == null) return false;

        // Remove its records too — orphaned transactions/security transactions would
        // otherwise linger and still show in search.
        var txns = await _db.Transactions.Where(t => t.AccountId == id).ToListAsync(ct);
        // Transactions and security transactions are removed in the same SaveChanges as the
        // account, so either all of them go or none do.
        _db.Transactions.RemoveRange(txns);
        var secTxns = await _db.SecurityTransactions.Where(t => t.AccountId == id).ToListAsync(ct);
        _db.SecurityTransactions.RemoveRange(secTxns);

        _db.Accounts.Remove(account);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    private static void ApplyCardTerms(Account account, AccountType type, CardTerms? card)
    {
        // Terms belong to card accounts only; clear on every other type so a stray day
        // carried over from editing a former card account can't masquerade as terms.
        var terms = type == AccountType.CreditCard ? (card ?? new CardTerms()).Normalized() : new CardTerms();
        account.StatementDayOfMonth = terms.StatementDayOfMonth;
        account.PaymentDueDayOfMonth = terms.PaymentDueDayOfMonth;
        account.InterestRateApr = terms.InterestRateApr;
    }

    private static string IconFor(AccountType type) => type switch
    {
        AccountType.CreditCard => "card",
        AccountType.Savings or AccountType.Current => "bank",
        AccountType.FixedDeposit or AccountType.RecurringDeposit => "vault",
        AccountType.Equity or AccountType.MutualFundFolio => "chart",
        AccountType.GoldHolding => "gold",
        AccountType.RealEstate => "house",
        _ => "coin",
    };
}
