/*
 * Manages a household's scheduled transactions: listing them, summarising one month's bills,
 * creating, editing and deleting them, and settling pending ones. Settling has three entry points
 * (post a new transaction, map to an existing one, or skip), and all of them go through
 * ReconcileAsync. ReconcileAsync stamps the outcome, queues the next recurring instance, updates a
 * linked insurance policy and saves, then calls the optional loan hook and re-plan signal. Every
 * query is filtered by household id, and lookups throw InvalidOperationException when a row is
 * missing from that household or is no longer pending.
 */
namespace TeldaRex.Application.ScheduledTransactions;

using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Loans;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

public sealed class ScheduledTransactionService : IScheduledTransactionService
{
    /// <summary>
    /// Days searched on each side of a schedule's due date when suggesting matches; a bill due on
    /// the 10th looks at transactions posted from the 3rd to the 17th inclusive.
    /// </summary>
    private const int MatchWindowDays = 7;

    private ITeldaRexDbContext db;
    private ITransactionService transactions;
    private TimeProvider clock;
    /// <summary>
    /// Optional; when null, settling a premium or property bill simply sends no re-plan nudge.
    /// </summary>
    private IReminderReplanSignal? replan;

    // The optional loan hook (null in contexts without a loans module) applies day-level debt
    // progress when a loan's bill is settled through these paths.
    private ILoanBillHook? loanHook;

    public ScheduledTransactionService(ITeldaRexDbContext db, ITransactionService transactions, TimeProvider clock,
        IReminderReplanSignal? replan = null, ILoanBillHook? loanHook = null)
    {
        this.db = db;
        this.transactions = transactions;
        this.clock = clock;
        this.replan = replan;
        this.loanHook = loanHook;
    }

    /// <summary>
    /// Runs two queries so that every pending item comes first, earliest due date first, followed
    /// by at most 60 non-pending items, latest due date first.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledTransactionDto>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        var pending = await Project(db.ScheduledTransactions.Where(s => s.HouseholdId == householdId
                && s.Status == ScheduledTransactionStatus.Pending)
            .OrderBy(s => s.DueDate)).ToListAsync(ct);
        var recent = await Project(db.ScheduledTransactions.Where(s => s.HouseholdId == householdId
                && s.Status != ScheduledTransactionStatus.Pending)
            .OrderByDescending(s => s.DueDate).Take(60)).ToListAsync(ct);
        return pending.Concat(recent).ToList();
    }

    public async Task<BillsSummary> GetBillsAsync(Guid householdId, DateOnly? anchor = null,
        CancellationToken ct = default)
    {
        // An explicit anchor picks the month; otherwise the clock's local date is used. From the
        // 17th of a 30-day month, from becomes the 1st and to the 30th, because
        // AddMonths(1).AddDays(-1) always lands on the month's last day, including the 29th in a
        // leap February.
        var today = anchor
                    ?? DateOnly.FromDateTime(this.clock.GetLocalNow().DateTime);
        var from = new DateOnly(today.Year, today.Month, 1);
        var to = from.AddMonths(1).AddDays(-1);
        // Only outflows (negative amounts) count as bills, and skipped ones are excluded. The
        // pending and done lists are then split in memory from this one result.
        var inMonth = await Project(db.ScheduledTransactions.Where(s => s.HouseholdId == householdId
                && s.Amount < 0
                && s.DueDate >= from && s.DueDate <= to && s.Status != ScheduledTransactionStatus.Skipped)
            .OrderBy(s => s.DueDate)).ToListAsync(ct);
        return new BillsSummary(
            from,
            [.. inMonth.Where(r => r.Status == ScheduledTransactionStatus.Pending)],
            [.. inMonth.Where(r => r.Status == ScheduledTransactionStatus.Done)]);
    }

    /// <summary>
    /// A blank description becomes the default text via Clean, and blank notes are stored as null.
    /// New rows always start as Pending.
    /// </summary>
    public async Task<Guid> AddAsync(Guid householdId, NewScheduledTransaction input, CancellationToken ct = default)
    {
        var schedule = new ScheduledTransaction
        {
            HouseholdId = householdId,
            AccountId = input.AccountId,
            CategoryId = input.CategoryId,
            DueDate = input.DueDate,
            Amount = input.Amount,
            Description = Clean(input.Description),
            Frequency = input.Frequency,
            Status = ScheduledTransactionStatus.Pending,
            Notes = string.IsNullOrWhiteSpace(input.Notes)
                ? null
                : input.Notes.Trim(),
        };
        this.db.ScheduledTransactions.Add(schedule);
        await this.db.SaveChangesAsync(ct);
        return schedule.Id;
    }

    /// <summary>
    /// Overwrites only the user-editable fields; LoanId, InsurancePolicyId, PropertyId and
    /// LinkedTransactionId keep their values.
    /// </summary>
    public async Task UpdateAsync(Guid householdId, Guid id, NewScheduledTransaction input,
        CancellationToken ct = default)
    {
        var schedule = await Find(householdId, id, ct);
        if (schedule.Status != ScheduledTransactionStatus.Pending)
        {
            throw new InvalidOperationException("Only a pending scheduled transaction can be edited.");
        }

        schedule.AccountId = input.AccountId;
        schedule.CategoryId = input.CategoryId;
        schedule.DueDate = input.DueDate;
        schedule.Amount = input.Amount;
        schedule.Description = Clean(input.Description);
        schedule.Frequency = input.Frequency;
        schedule.Notes = string.IsNullOrWhiteSpace(input.Notes)
            ? null
            : input.Notes.Trim();
        await this.db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Unlike edits and settling, deletion does not check status, so reconciled rows can be removed
    /// too.
    /// </summary>
    public async Task DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var schedule = await Find(householdId, id, ct);
        this.db.ScheduledTransactions.Remove(schedule);
        await this.db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Posts a transaction from the schedule's own account, due date (as posted date), amount,
    /// description and category, then reconciles the schedule as Done, linked to that new
    /// transaction.
    /// </summary>
    public async Task<Guid> MarkDonePostingAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var schedule = await FindPending(householdId, id, ct);
        var transactionId = await this.transactions.AddAsync(householdId, schedule.AccountId, schedule.DueDate,
            schedule.Amount, schedule.Description, schedule.CategoryId, ct);
        await ReconcileAsync(schedule, transactionId, ct);
        return transactionId;
    }

    /// <summary>
    /// The target transaction must belong to the same household. The category enrichment below has
    /// no save of its own and is written by the SaveChangesAsync inside ReconcileAsync.
    /// </summary>
    public async Task MarkDoneMappingAsync(Guid householdId, Guid id, Guid transactionId, CancellationToken ct = default)
    {
        var schedule = await FindPending(householdId, id, ct);
        var transaction = await this.db.Transactions.FirstOrDefaultAsync(t => t.Id == transactionId && t.HouseholdId ==
            householdId, ct) ?? throw new InvalidOperationException("The transaction to map to was not found.");
        if (schedule.CategoryId != null
            && transaction.CategoryId == null)
        {
            transaction.CategoryId = schedule.CategoryId; // enrich, never overwrite the user's own pick
        }

        await ReconcileAsync(schedule, transaction.Id, ct);
    }

    /// <summary>
    /// A skip links no transaction, but a recurring schedule still gets its successor in
    /// ReconcileAsync.
    /// </summary>
    public async Task SkipAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var schedule = await FindPending(householdId, id, ct);
        await ReconcileAsync(schedule, null, ct, ScheduledTransactionStatus.Skipped);
    }

    public async Task<IReadOnlyList<CandidateMatch>> SuggestMatchesAsync(Guid householdId, Guid id,
        CancellationToken ct = default)
    {
        // Uses Find rather than FindPending, so suggestions also work for an already reconciled
        // schedule.
        var schedule = await Find(householdId, id, ct);
        var linked = await this.LinkedTransactionIdsAsync(householdId, ct);
        var target = Math.Abs(schedule.Amount);
        var from = schedule.DueDate.AddDays(-MatchWindowDays);
        var to = schedule.DueDate.AddDays(MatchWindowDays);
        // Matches must share the schedule's sign, with zero counted as positive.
        var sameSignPositive = schedule.Amount >= 0;

        var pool = await this.db.Transactions.Where(t => t.HouseholdId == householdId
                && t.PostedDate >= from && t.PostedDate <= to
                && (sameSignPositive ? t.Amount >= 0 : t.Amount < 0))
            .Select(t => new { t.Id, t.PostedDate, t.Description, t.Amount, AccountName = t.Account.Name })
            .ToListAsync(ct);
        // Candidates are ranked by how close their absolute amount is to the target, then by
        // distance in days from the due date. For a target of 50, amounts of -48 and -55 differ by
        // 2 and 5, so -48 ranks first. Already linked transactions are dropped in memory, before
        // the top 8 are taken.
        return [.. pool
            .Where(t => !linked.Contains(t.Id))
            .OrderBy(t => Math.Abs(Math.Abs(t.Amount) - target))
            .ThenBy(t => Math.Abs(t.PostedDate.DayNumber - schedule.DueDate.DayNumber))
            .Take(8)
            .Select(t => new CandidateMatch(t.Id, t.PostedDate, t.Description, t.Amount, t.AccountName, true))];
    }

    /// <summary>
    /// Excludes linked transactions inside the query. Orders newest first, with the id as a
    /// tiebreaker so equal dates keep a stable order; take defaults to 25.
    /// </summary>
    public async Task<IReadOnlyList<CandidateMatch>> BrowseTransactionsAsync(Guid householdId, string? search = null,
        int take = 25, CancellationToken ct = default)
    {
        var linked = await this.LinkedTransactionIdsAsync(householdId, ct);
        IQueryable<Domain.Entities.Transaction> query = this.db.Transactions.Where(t => t.HouseholdId == householdId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The trimmed term is wrapped in wildcards, so it matches anywhere in the description.
            query = query.Where(t => EF.Functions.Like(t.Description, $"%{term}%"));
        }

        return await query.OrderByDescending(t => t.PostedDate).ThenByDescending(t => t.Id)
            .Where(t => !linked.Contains(t.Id)).Take(take)
            .Select(t => new CandidateMatch(t.Id, t.PostedDate, t.Description, t.Amount, t.Account.Name, false))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Shared finish for done and skipped outcomes. It changes the entity in place and relies on
    /// the single save below, so every change in one call commits together.
    /// </summary>
    private async Task ReconcileAsync(ScheduledTransaction schedule, Guid? linkedTransactionId,
        CancellationToken ct, ScheduledTransactionStatus status = ScheduledTransactionStatus.Done)
    {
        schedule.Status = status;
        schedule.LinkedTransactionId = linkedTransactionId;
        schedule.CompletedUtc = this.clock.GetUtcNow();

        // A recurring bill spawns its next pending instance, dated one period out, so the queue
        // keeps the bill coming up (and its reminders keep firing) instead of running out after one
        // occurrence. One-time bills stop here — that occurrence is the whole schedule.
        if (schedule.Frequency != ScheduleFrequency.OneOff
            && schedule.LoanId is null)
        {
            // Loan-backed bills are excluded by the condition above, so a successor never carries
            // a LoanId. Its due date comes from the settled instance's NextDueDate.
            this.db.ScheduledTransactions.Add(new ScheduledTransaction
            {
                HouseholdId = schedule.HouseholdId,
                AccountId = schedule.AccountId,
                CategoryId = schedule.CategoryId,
                DueDate = schedule.NextDueDate(),
                Amount = schedule.Amount,
                Description = schedule.Description,
                Frequency = schedule.Frequency,
                Status = ScheduledTransactionStatus.Pending,
                Notes = schedule.Notes,
                InsurancePolicyId = schedule.InsurancePolicyId,
                PropertyId = schedule.PropertyId,
            });
        }

        // A settled premium instance sets the linked policy's next-due date to the instance's next
        // due date when it recurs, and clears it for a one-off premium.
        if (schedule.InsurancePolicyId is { } policyId
            && await this.db.InsurancePolicies.FirstOrDefaultAsync(p => p.Id == policyId, ct) is { } policy)
        {
            // Reached only when the policy row exists; a policy id with no matching row is passed
            // over without error.
            policy.NextPremiumDueDate = schedule.Frequency != ScheduleFrequency.OneOff
                ? schedule.NextDueDate()
                : null;
        }

        // One save commits the status, the link, any successor, the policy date and any category
        // enrichment from mapping.
        await db.SaveChangesAsync(ct);

        // After the save commits the bill change above, give a linked loan a one-time chance to
        // apply its day-level debt progress (posted instalment or shortfall). A null hook (no loans
        // module) does nothing.
        if (schedule.LoanId is not null && this.loanHook is not null)
        {
            // The hook receives the final status and the link, so it can tell a skip (null link)
            // from a settled payment.
            await this.loanHook.OnBillSettledAsync(schedule, linkedTransactionId, status, ct);
        }

        // A settled premium/bill changes the alert mix (done-early suppresses the week's upcoming
        // reminder; a successor arms a fresh lead) — nudge the debounced re-plan either way.
        if (schedule.InsurancePolicyId is not null
            || schedule.PropertyId is not null)
        {
            // Only premium and property bills nudge the re-plan; other bills, including loan
            // bills, do not.
            this.replan?.NotifyChanged();
        }
    }

    /// <summary>
    /// Every transaction id already linked by any schedule in the household, regardless of status.
    /// A set is built so the per-candidate exclusion checks are cheap lookups.
    /// </summary>
    private async Task<HashSet<Guid>> LinkedTransactionIdsAsync(Guid householdId, CancellationToken ct)
    {
        var ids = await this.db.ScheduledTransactions.Where(s => s.HouseholdId == householdId
                && s.LinkedTransactionId != null)
            .Select(s => s.LinkedTransactionId!.Value).ToListAsync(ct);
        return [.. ids];
    }

    /// <summary>
    /// Matching on household as well as id means an id from another household is reported as not
    /// found.
    /// </summary>
    private async Task<ScheduledTransaction> Find(Guid householdId, Guid id, CancellationToken ct) =>
        await this.db.ScheduledTransactions.FirstOrDefaultAsync(s => s.Id == id && s.HouseholdId == householdId, ct)
        ?? throw new InvalidOperationException($"Scheduled transaction {id} not found.");

    private async Task<ScheduledTransaction> FindPending(Guid householdId, Guid id, CancellationToken ct)
    {
        var schedule = await this.Find(householdId, id, ct);
        if (schedule.Status != ScheduledTransactionStatus.Pending)
        {
            throw new InvalidOperationException("This scheduled transaction has already been reconciled.");
        }

        return schedule;
    }

    /// <summary>
    /// Never returns a blank description; empty or whitespace input falls back to a fixed default.
    /// </summary>
    private static string Clean(string description) => string.IsNullOrWhiteSpace(description)
        ? "Scheduled transaction"
        : description.Trim();

    /// <summary>
    /// The category is optional, so its name and icon are null-checked; the account is read
    /// directly.
    /// </summary>
    private static IQueryable<ScheduledTransactionDto> Project(IQueryable<ScheduledTransaction> query) =>
        query.Select(s => new ScheduledTransactionDto(s.Id, s.DueDate, s.AccountId, s.Account.Name, s.Amount,
            s.Description, s.CategoryId, s.Category != null
                ? s.Category.Name
                : null, s.Category != null
                    ? s.Category.IconKey
                    : null, s.Frequency, s.Status, s.LinkedTransactionId, s.Notes, s.InsurancePolicyId, s.LoanId,
            s.PropertyId));
}
