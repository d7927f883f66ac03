/*
 * Turns loan events into ledger transactions, each tied back to its event through LoanEventId.
 * ApplyAsync writes the legs for one actual event, ReverseAsync removes or demotes them, and
 * ResplitAsync re-prices repayment interest legs against a schedule. Added and edited rows stay
 * pending on the shared context until RebuildBalanceAsync saves them and then rebuilds the loan
 * account's balances, so every path that changes rows ends there. Lender names come from the loan
 * or its institution. Interest and charges categories are found by name or created on first use. A
 * bill hook that does nothing sits alongside.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Writes a loan record's money effect onto the household's ledger,
/// then saves and rebuilds the loan account's balance.
/// </summary>
public sealed class LoanProjection : ILoanProjection
{
    private readonly ITeldaRexDbContext db;
    private readonly ITransactionService transactions;

    /// <summary>
    /// Matched case-insensitively by CategoryAsync, and created as an expense category with the
    /// "percent" icon if no category of that name exists.
    /// </summary>
    public const string InterestCategory = "Loan interest";
    public const string ChargesCategory = "Loan charges";

    public LoanProjection(ITeldaRexDbContext db, ITransactionService transactions)
    {
        this.db = db;
        this.transactions = transactions;
    }

    /// <summary>
    /// Signs on the loan account: a disbursement or adjustment is negative, and a repayment's
    /// principal is positive. For a 25,000 repayment with 8,000 period interest and no imported
    /// bank row, the paying account gets -25,000, and the loan gets +25,000 and a -8,000 interest
    /// debit, so the loan moves by a net +17,000.
    /// </summary>
    public async Task ApplyAsync(
        Loan loan, LoanEventRow row, LoanPeriod? period, Guid? bankTransactionId, CancellationToken ct = default)
    {
        // Voided rows project nothing - the caller removes what there was.
        if (row.Status != LoanEventStatus.Actual) return;

        string lender = await LenderAsync(loan, ct);

        switch (row.Kind)
        {
            case LoanEventKind.Disbursement:
            {
                // A null or empty note adds no suffix, so the description is just the lender and
                // "disbursement".
                string note = row.Note is { Length: > 0 } ? " — " + row.Note : "";
                db.Transactions.Add(Build(
                    loan.HouseholdId, loan.AccountId, row.Date, -row.Amount,
                    lender + " disbursement" + note,
                    null, TransactionType.Transfer, null, row.Id));
                break;
            }

            case LoanEventKind.Repayment:
            {
                // A null period gives zero interest, so no interest leg is written.
                decimal interest = period?.Interest ?? 0m;
                // One group id pairs the bank leg with the principal leg as a transfer; the
                // interest leg stays outside it.
                Guid group = Guid.CreateVersion7();
                // The label is "Pre-EMI" only when a period exists in that phase; a null period
                // reads "EMI".
                string phase = period is { Phase: RepaymentPhase.PreEmi } ? "Pre-EMI" : "EMI";

                Transaction? bank = null;
                if (bankTransactionId is { } bankId)
                {
                    // An id that matches no row leaves bank null, and the paying-account branch
                    // runs instead.
                    bank = await db.Transactions.FirstOrDefaultAsync(t => t.Id == bankId, ct);
                }

                var categoryId = await LoanCategories.EmiAsync(transactions, loan.HouseholdId, loan.Kind, ct);
                if (bank is not null)
                {
                    // The bank withdrawal is already on the ledger - this row is its
                    // classification. A category the user chose is kept.
                    bank.Type = TransactionType.Transfer;
                    bank.TransferGroupId = group;
                    bank.LoanEventId = row.Id;
                    // A category is replaced unless one is set with a Manual source. Either way
                    // the result is marked Manual.
                    if (bank.CategoryId is null || bank.CategorySource != CategorySource.Manual)
                    {
                        bank.CategoryId = categoryId;
                        bank.CategorySource = CategorySource.Manual;
                    }
                }
                else if (loan.PayingAccountId is { } payAccount)
                {
                    // Cash or manual: write the bank leg, not just the debt leg.
                    db.Transactions.Add(Build(
                        loan.HouseholdId, payAccount, row.Date, -row.Amount,
                        lender + " " + phase, categoryId, TransactionType.Transfer, group, row.Id));
                }

                // Principal leg on the loan.
                db.Transactions.Add(Build(
                    loan.HouseholdId, loan.AccountId, row.Date, row.Amount,
                    phase + " received", null, TransactionType.Transfer, group, row.Id));

                // The interest is an ordinary debit on the loan account with no transfer group, so
                // it lowers the net effect of the repayment.
                if (interest != 0m)
                {
                    db.Transactions.Add(Build(
                        loan.HouseholdId, loan.AccountId, row.Date, -interest,
                        lender + " interest",
                        await CategoryAsync(loan.HouseholdId, InterestCategory, "percent", ct),
                        TransactionType.Debit, null, row.Id));
                }

                break;
            }

            case LoanEventKind.Prepayment:
            {
                Guid group = Guid.CreateVersion7();

                // With no paying account, only the loan-side leg below is written.
                if (loan.PayingAccountId is { } payAccount)
                {
                    var principalId = await LoanCategories.PrincipalAsync(transactions, loan.HouseholdId, loan.Kind, ct);
                    db.Transactions.Add(Build(
                        loan.HouseholdId, payAccount, row.Date, -row.Amount,
                        lender + " prepayment", principalId,
                        TransactionType.Transfer, group, row.Id));

                    // Charges are written only when positive; zero or negative charges add
                    // nothing.
                    if (row.Charges > 0m)
                    {
                        // Prepayment charges: no transfer group - not capital.
                        db.Transactions.Add(Build(
                            loan.HouseholdId, payAccount, row.Date, -row.Charges,
                            lender + " prepayment charges",
                            await CategoryAsync(loan.HouseholdId, ChargesCategory, "percent", ct),
                            TransactionType.Debit, null, row.Id));
                    }
                }

                db.Transactions.Add(Build(
                    loan.HouseholdId, loan.AccountId, row.Date, row.Amount,
                    "Prepayment received", null, TransactionType.Transfer, group, row.Id));

                break;
            }

            case LoanEventKind.Adjustment:
            {
                // Same sign as a disbursement, with no group and no category.
                db.Transactions.Add(Build(
                    loan.HouseholdId, loan.AccountId, row.Date, -row.Amount,
                    lender + " adjustment", null, TransactionType.Transfer, null, row.Id));
                break;
            }

            default:
                // Returning here skips the save and rebuild; nothing was added.
                return;
        }

        // Rows changed by code: save, then rebuild the account balance.
        await RebuildBalanceAsync(loan, ct);
    }

    /// <summary>
    /// Finds every transaction linked to the event, whatever its account, and handles each one by
    /// where it came from.
    /// </summary>
    public async Task ReverseAsync(Loan loan, LoanEventRow row, CancellationToken ct = default)
    {
        // Legs that came from a bank import are demoted to an ordinary transaction;
        // the loan's own records go outright.
        var legs = await db.Transactions
            .Where(t => t.LoanEventId == row.Id)
            .ToListAsync(ct);

        foreach (var leg in legs)
        {
            if (leg.StatementImportId is not null)
            {
                // An imported leg keeps its amount and category; only its transfer role and its
                // link to the event are cleared.
                leg.Type = TransactionType.Debit;
                leg.TransferGroupId = null;
                leg.LoanEventId = null;
            }
            else
            {
                db.Transactions.Remove(leg);
            }
        }

        // With no linked legs there is nothing to save, so neither the save nor the rebuild runs.
        if (legs.Count > 0) await RebuildBalanceAsync(loan, ct);
    }

    /// <summary>
    /// Only actual repayments take part. If a repayment's interest has changed, its row is added,
    /// removed or re-priced, and one save and rebuild follows if anything changed.
    /// </summary>
    public async Task ResplitAsync(Loan loan, IReadOnlyList<LoanEventRow> events, LoanSchedule schedule, CancellationToken ct = default)
    {
        // Every repayment's interest leg is recomputed from the schedule.
        var repayments = events
            .Where(e => e.Kind == LoanEventKind.Repayment && e.Status == LoanEventStatus.Actual)
            .ToList();
        if (repayments.Count == 0) return;

        var ids = repayments.Select(r => r.Id).ToList();
        // Principal legs are Transfers, so filtering on Debit on the loan account leaves only
        // interest legs for these repayments.
        var rows = await db.Transactions
            .Where(t => t.AccountId == loan.AccountId &&
                        t.LoanEventId != null && ids.Contains(t.LoanEventId.Value) &&
                        t.Type == TransactionType.Debit)
            .ToListAsync(ct);

        bool changed = false;
        foreach (var row in repayments)
        {
            decimal interest = LoanService.PeriodFor(schedule, row.Date)?.Interest ?? 0m;
            // Only the first matching debit per repayment is used; any further ones are left
            // alone.
            var existing = rows.FirstOrDefault(t => t.LoanEventId == row.Id);

            // Besides imported repayments, this also covers repayments first applied with zero
            // interest, which wrote no interest leg.
            if (existing is null)
            {
                // The capital row came from a bank import before the schedule
                // arrived: add the interest leg the repayment now implies.
                if (interest == 0m) continue;
                db.Transactions.Add(Build(
                    loan.HouseholdId, loan.AccountId, row.Date, -interest,
                    await LenderAsync(loan, ct) + " interest",
                    await CategoryAsync(loan.HouseholdId, InterestCategory, "percent", ct),
                    TransactionType.Debit, null, row.Id));
            }
            else if (interest == 0m)
            {
                db.Transactions.Remove(existing);
            }
            else if (existing.Amount != -interest)
            {
                // For example, interest falling from 8,000 to 7,500 turns the -8,000 leg into
                // -7,500.
                existing.Amount = -interest;
            }
            else continue;

            // The else-continue above means only an add, removal or amount change reaches this
            // line.
            changed = true;
        }

        if (changed) await RebuildBalanceAsync(loan, ct);
    }

    private async Task RebuildBalanceAsync(Loan loan, CancellationToken ct)
    {
        // Saving first commits the pending adds, edits and removals before the rebuild runs
        // against the same context.
        await db.SaveChangesAsync(ct);
        await EntryBalances.RebuildAsync(db, loan.AccountId, ct);
    }

    private async Task<string> LenderAsync(Loan loan, CancellationToken ct)
    {
        // The order is a loaded institution, then a lookup by InstitutionId, then the loan's own
        // name. The name is also used when the lookup finds nothing.
        if (loan.Institution is { } inst) return inst.DisplayName;
        if (loan.InstitutionId is { } id) return await db.Institutions
            .Where(x => x.Id == id).Select(x => x.DisplayName).FirstOrDefaultAsync(ct)
            ?? loan.Name;
        return loan.Name;
    }

    private async Task<Guid> CategoryAsync(Guid householdId, string name, string icon, CancellationToken ct)
    {
        // Lists all of the household's categories on each call and takes the first name match,
        // ignoring case.
        var existing = (await transactions.ListCategoriesAsync(householdId, ct))
            .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        return existing?.Id ?? await transactions.AddCategoryAsync(householdId, name, icon, CategoryKind.Expense, ct);
    }

    private static Transaction Build(
        Guid householdId, Guid accountId, DateOnly date, decimal signedAmount, string description,
        Guid? categoryId, TransactionType type, Guid? transferGroupId, Guid loanEventId)
    {
        var hash = TransactionDeduplicator.HashDescription(description);
        // OccurrenceIndex masks the event id's hash to 15 bits, so it lies between 0 and 32767 and
        // is the same for every leg of one event. A leg with a category is marked Manual, and one
        // without is marked None.
        return new Transaction
        {
            HouseholdId = householdId,
            AccountId = accountId,
            PostedDate = date,
            Amount = signedAmount,
            Type = type,
            Description = description,
            NormalizedDescriptionHash = hash,
            OccurrenceIndex = loanEventId.GetHashCode() & 0x7FFF,
            CategoryId = categoryId,
            CategorySource = categoryId is null ? CategorySource.None : CategorySource.Manual,
            MerchantKey = Categorization.MerchantKey.From(description),
            TransferGroupId = transferGroupId,
            LoanEventId = loanEventId,
        };
    }
}

/// <summary>
/// Ignores every settled bill and returns an already completed task.
/// </summary>
public sealed class NullLoanBillHook : ILoanBillHook
{
    public Task OnBillSettledAsync(ScheduledTransaction bill, Guid? transactionId, ScheduledTransactionStatus status, CancellationToken ct = default)
        => Task.CompletedTask;
}
