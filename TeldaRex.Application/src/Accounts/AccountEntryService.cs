using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>The balance-book account page's one form: interest on a deposit, a contribution, a
/// premium paid or a withdrawal is the same act — an (amount, description) posting — so the user
/// states a kind and an amount and the service owns direction (subtractive kinds become debits)
/// and description (labelled from the kind). Postings go through ITransactionService so every
/// posting rule stands.</summary>
public sealed class AccountEntryService(ITeldaRexDbContext db, ITransactionService transactions) : IAccountEntryService
{
    /// <summary>The kinds this account takes; empty when the page should offer its form instead.</summary>
    public IReadOnlyList<AccountEntryKind> KindsFor(AccountType type, AssetClass assetClass) =>
        // Delegates to the shared catalogue (AccountEntryRouting) rather than owning the switch.
        AccountEntryRouting.KindsFor(type, assetClass);

    public async Task<Guid> AddAsync(Guid householdId, Guid accountId, DateOnly date, AccountEntryKind kind,
        decimal amount, string? note = null, CancellationToken ct = default)
    {
        // Zero and negative amounts are refused because the sign comes from the kind; a negative
        // withdrawal would otherwise post as a credit.
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Enter an amount greater than zero.");
        // Filtering on household as well as id means another household's account reads as not
        // found, not as a different error.
        var account = await db.Accounts.FirstOrDefaultAsync(
                          a => a.Id == accountId && a.HouseholdId == householdId, ct)
                      ?? throw new InvalidOperationException("That account doesn't belong to this household.");
        var accepted = KindsFor(account.Type, account.AssetClass);
        // Checked before the kind so accounts with a different form get a message that points to
        // that form.
        if (accepted.Count == 0)
            throw new InvalidOperationException(
                $"{account.Name} isn't a deposit, scheme, policy or loan — record money on it as cash in / out, a trade, or a metal purchase instead.");
        if (!accepted.Contains(kind))
            throw new InvalidOperationException(
                $"{AccountEntryRouting.Label(kind)} doesn't apply to {account.Name}. It takes: {string.Join(", ", accepted.Select(AccountEntryRouting.Label))}.");

        // The description is the label, or "label — note", the exact shape KindOf parses back;
        // e.g. "Withdrawal — partial".
        var id = await transactions.AddAsync(householdId, accountId, date,
            LedgerAmount(kind, amount), string.IsNullOrWhiteSpace(note) ? AccountEntryRouting.Label(kind) : $"{AccountEntryRouting.Label(kind)} — {note.Trim()}", null, ct);
        // Runs after the posting is saved so the rebuilt balances include it.
        await EntryBalances.RebuildAsync(db, account.Id, ct);
        return id;
    }

    /// <summary>
    /// Withdrawals and both EMI parts are debits: a 500 withdrawal posts as -500, a 500 deposit as
    /// 500.
    /// </summary>
    private static decimal LedgerAmount(AccountEntryKind kind, decimal amount) => kind switch
    {
        AccountEntryKind.Withdrawal or AccountEntryKind.EmiPrincipal or AccountEntryKind.EmiInterest => -amount,
        _ => amount,
    };
}
