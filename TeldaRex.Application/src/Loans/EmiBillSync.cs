using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>Keeps one pre-filled bill per open loan: the next EMI the simulator expects.</summary>
/// <remarks>
/// EMI confirmation is the same pending-transaction machinery as any other bill, so the user sees
/// the instalment before it posts.
/// </remarks>
public sealed class EmiBillSync(ITeldaRexDbContext db, ITransactionService transactions) : IEmiBillSync
{
    /// <summary>Category name for the loan installment.</summary>
    public const string CategoryName = "Loan EMI";

    /// <inheritdoc />
    public async Task SyncAsync(Loan loan, LoanSchedule schedule, DateOnly today, CancellationToken ct = default)
    {
        List<ScheduledTransaction> pending = await db.ScheduledTransactions
            .Where(s => s.LoanId == loan.Id && s.Status == ScheduledTransactionStatus.Pending)
            .OrderBy(s => s.DueDate)
            .ToListAsync(ct);

        // An open loan without a paying account has no bill to raise.
        bool open = loan.Status is LoanStatus.Sanctioned or LoanStatus.PartiallyDisbursed or LoanStatus.FullyDisbursed;
        // Looks back 45 days from today, so an instalment that fell due up to 45 days ago is still
        // offered as the next bill rather than skipped.
        LoanPeriod? next = open && loan.PayingAccountId is not null
            ? schedule.NextDue(today.AddDays(-45))
            : null;

        // A closed loan, a missing paying account, no remaining period or a zero payment all mean
        // no bill: every pending one is dropped.
        if (next is null || next.Payment <= 0)
        {
            db.ScheduledTransactions.RemoveRange(pending); // cleared, skipped, or settled
            return;
        }

        // Pending bills are sorted by due date, so the earliest is kept and reused; any others are
        // removed so only one bill remains per loan.
        ScheduledTransaction? bill = pending.FirstOrDefault();
        foreach (ScheduledTransaction extra in pending.Skip(1))
        {
            db.ScheduledTransactions.Remove(extra);
        }

        string? lender = loan.Institution?.DisplayName
            ?? (loan.InstitutionId is { } id
                ? await db.Institutions.Where(i => i.Id == id).Select(i => i.DisplayName).FirstOrDefaultAsync(ct)
                : null);
        // For example "Bank · Home Loan EMI", or "Home Loan Pre-EMI" when no lender name is found.
        string description = (lender is null ? string.Empty : lender + " · ") + loan.Name
            + " " + (next.Phase == RepaymentPhase.PreEmi ? "Pre-EMI" : "EMI");

        Guid categoryId = await LoanCategories.EmiAsync(transactions, loan.HouseholdId, loan.Kind, ct);

        if (bill is null)
        {
            db.ScheduledTransactions.Add(new ScheduledTransaction
            {
                HouseholdId = loan.HouseholdId,
                AccountId = loan.PayingAccountId!.Value,
                CategoryId = categoryId,
                DueDate = next.To,
                Amount = -next.Payment,
                Description = description,
                Frequency = ScheduleFrequency.Monthly,
                Status = ScheduledTransactionStatus.Pending,
                LoanId = loan.Id,
            });
            return;
        }

        // An existing bill is overwritten in place, so a changed paying account or schedule moves
        // the bill rather than adding another one.
        bill.AccountId = loan.PayingAccountId!.Value;
        bill.CategoryId = categoryId;
        bill.DueDate = next.To;
        // Stored negative because the payment is an outflow from the paying account.
        bill.Amount = -next.Payment;
        bill.Description = description;
        bill.Frequency = ScheduleFrequency.Monthly;
    }
}
