using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

public sealed class StatementCommitService : IStatementCommitService
{
    private readonly ITeldaRexDbContext db;

    public StatementCommitService(ITeldaRexDbContext db) { this.db = db; }

    public async Task<CommitReport> CommitAsync(
        Guid importId, ExtractedStatement reviewed, Guid accountId, CancellationToken ct = default,
        DateOnly? keepFrom = null)
    {
        var import = await db.StatementImports.FirstOrDefaultAsync(s => s.Id == importId, ct)
            ?? throw new InvalidOperationException($"StatementImport {importId} not found.");
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new InvalidOperationException($"Account {accountId} not found.");

        var rows = keepFrom is { } from
            ? reviewed.Transactions.Where(t => t.Date >= from).ToList()
            : reviewed.Transactions.ToList();
        // Rows dropped by the cutoff, counted apart from duplicates so the report can tell them
        // apart.
        var beforeCutoff = reviewed.Transactions.Count - rows.Count;

        // Keys cover every stored transaction of the account, whatever import added them, so a
        // re-import of overlapping statements adds only unseen rows.
        var existingKeys = await LoadExistingKeysAsync(accountId, ct);
        var newRows = TransactionDeduplicator.FilterNew(rows, existingKeys);

        foreach (var (tx, key) in newRows)
        {
            db.Transactions.Add(new Transaction
            {
                HouseholdId = account.HouseholdId,
                AccountId = accountId,
                PostedDate = tx.Date,
                Amount = tx.SignedAmount,
                Type = InferType(tx),
                Description = tx.Description,
                NormalizedDescriptionHash = key.DescriptionHash,
                OccurrenceIndex = key.OccurrenceIndex,
                BalanceAfter = tx.Balance,
                StatementImportId = importId,
                CategoryId = tx.CategoryId,
                CategorySource = tx.CategoryId is null ? CategorySource.None : tx.CategorySource,
                MerchantKey = MerchantKey.From(tx.Description)
            });
        }

        // A snapshot needs both a closing balance and a period end; a period ending before the
        // cutoff is skipped so it does not sit before the reset opening balance.
        if (reviewed.ClosingBalance is { } closing && reviewed.PeriodEnd is { } end
            && (keepFrom is null || end >= keepFrom.Value))
        {
            db.ValuationSnapshots.Add(new ValuationSnapshot
            {
                HouseholdId = account.HouseholdId,
                AccountId = accountId,
                AsOfDate = end,
                Value = closing,
                Currency = account.Currency,
                Source = ValuationSource.Statement
            });
        }

        import.Status = ImportStatus.Committed;
        import.AccountId = accountId;
        import.RawExtractionJson = null;

        // One save commits rows, snapshot and import status together; if it throws, none of them
        // are stored.
        await db.SaveChangesAsync(ct);
        // DuplicatesSkipped counts only rows at or after the cutoff, so the three counts add up to
        // the reviewed row total.
        return new CommitReport(Inserted: newRows.Count,
            DuplicatesSkipped: rows.Count - newRows.Count, BeforeCutoff: beforeCutoff);
    }

    /// <summary>
    /// Sets the opening balance and makes a Statement snapshot at the cutoff the account's anchor
    /// value.
    /// </summary>
    public async Task ApplyBaselineAsync(Guid accountId, DateOnly cutoff, decimal opening, CancellationToken ct = default)
    {
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new InvalidOperationException($"Account {accountId} not found.");
        account.OpeningBalance = opening;
        // Removes every Manual snapshot regardless of date, plus a Statement snapshot on the
        // cutoff day so the new one does not sit beside it.
        var stale = await db.ValuationSnapshots
            .Where(v => v.AccountId == accountId
                && (v.Source == ValuationSource.Manual
                    || (v.Source == ValuationSource.Statement && v.AsOfDate == cutoff)))
            .ToListAsync(ct);
        db.ValuationSnapshots.RemoveRange(stale);
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = account.HouseholdId,
            AccountId = accountId,
            AsOfDate = cutoff,
            Value = opening,
            Currency = account.Currency,
            Source = ValuationSource.Statement
        });
        await db.SaveChangesAsync(ct);
    }

    private async Task<HashSet<TransactionKey>> LoadExistingKeysAsync(Guid accountId, CancellationToken ct)
    {
        var rows = await db.Transactions.Where(t => t.AccountId == accountId)
            .Select(t => new { t.PostedDate, t.Amount, t.NormalizedDescriptionHash, t.OccurrenceIndex })
            .ToListAsync(ct);
        return rows.Select(r => new TransactionKey(r.PostedDate, r.Amount, r.NormalizedDescriptionHash, r.OccurrenceIndex)).ToHashSet();
    }

    /// <summary>
    /// Zero counts as Credit; only negative amounts are debits.
    /// </summary>
    private static TransactionType InferType(ExtractedTransaction tx)
        => tx.SignedAmount < 0 ? TransactionType.Debit : TransactionType.Credit;
}
