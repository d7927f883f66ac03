/*
 * Keeps a household's loans: it creates and edits each loan together with a liability account,
 * records disbursements, prepayments, rate changes and repayments as event rows, and reads
 * summaries and details back. Figures such as balances, instalments and closure dates come from
 * replaying a loan's events through LoanReplay into a schedule. Most changing calls add or remove
 * event rows, let the projection book them to the ledger, and then call SettleAsync, which saves,
 * replays, re-splits ledger postings, updates the status, syncs EMI bills and signals the reminder
 * planner. RunAsync does the same catch-up for a household's open loans, and OnBillSettledAsync
 * turns a bill marked done into a repayment event.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Loans and their lifecycle: setup, terms, disbursements, prepayments, rate changes and repayments.
/// After each change the schedule is replayed, the status updated and the EMI bills kept in step.
/// </summary>
public sealed class LoanService(
    ITeldaRexDbContext db, ILoanProjection projection, IEmiBillSync bills,
    IFundingService funding, IReminderReplanSignal replan, TimeProvider clock)
    : ILoanService, ILoanCatchUp, ILoanBillHook
{
    /// <summary>
    /// The UTC time from the injected clock is converted to the machine's local zone before the
    /// date is taken, so near midnight the date follows the local calendar. Replay and SettleAsync
    /// use this date, while the listing, detail and catch-up methods take a caller's today for
    /// their own figures.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.Local).DateTime);

    public async Task<IReadOnlyList<LoanSummary>> ListAsync(Guid householdId, DateOnly today, CancellationToken ct = default)
    {
        // Loans are ordered by status, then by name. The events are then loaded with one query per
        // loan.
        var loans = await db.Loans.Include(l => l.Institution).Include(l => l.Property)
            .Where(l => l.HouseholdId == householdId).OrderBy(l => l.Status).ThenBy(l => l.Name).ToListAsync(ct);

        var summaries = new List<LoanSummary>(loans.Count);

        foreach (var loan in loans)
        {
            var events = await EventsAsync(loan.Id, ct);
            // Summarise replays the loan once, and a second time when it has prepayments, so
            // listing costs grow with each loan's events.
            summaries.Add(Summarise(loan, events, today));
        }

        return summaries;
    }

    public async Task<LoanDetail?> GetAsync(Guid householdId, Guid id, DateOnly today, CancellationToken ct = default)
    {
        // Terms are included for ToTermsInput. The household filter makes another household's loan
        // id return null, just as an unknown id does.
        var loan = await db.Loans.Include(l => l.Institution).Include(l => l.Property).Include(l => l.Terms)
                          .FirstOrDefaultAsync(l => l.Id == id && l.HouseholdId == householdId, ct);

        if (loan is null) return null;

        // Events come newest first, with ties broken by Id. Demand and milestone are included only
        // to label each event.
        var events = await db.LoanEvents.Include(e => e.Demand).ThenInclude(d => d!.Milestone)
            .Where(e => e.LoanId == id).OrderByDescending(e => e.Date).ThenByDescending(e => e.Id).ToListAsync(ct);

        var schedule = Replay(loan, events);

        // These are ids of loan events, from any loan in the household, that have a ledger
        // transaction pointing at them. They drive the booked flag on each event view.
        var ledgerEvents = await db.Transactions.Where(t => t.LoanEventId != null && t.HouseholdId == householdId)
            .Select(t => t.LoanEventId!.Value).Distinct().ToListAsync(ct);

        // The label is the milestone name, or "Demand" when a demand without a milestone is
        // linked, or null when no demand is linked.
        var eventViews = events.Select(r => new LoanEventView(
            r.Id, r.Kind, r.Date, r.Status, r.Amount, r.NewAnnualRatePercent, r.ResetMode,
            r.PrepaymentMode, r.Charges, r.Note, r.DemandId, r.Demand?.Milestone?.Name ?? (r.Demand is null ? null : "Demand"),
            ledgerEvents.Contains(r.Id))).ToList();

        // Builder demands on the loan's property that are still open and have something left to pay.
        IReadOnlyList<DemandChoice> demands;

        // A loan without a property has no builder demands to draw against.
        if (loan.PropertyId is { } pid)
        {
            var candidates = await db.BuilderDemands.Include(d => d.Milestone).Include(d => d.Funding)
                .Where(d => d.PropertyId == pid && (d.Status == DemandStatus.Open || d.Status == DemandStatus.PartlyPaid))
                .OrderBy(d => d.DueDate).ToListAsync(ct);

            // Outstanding is the demand total minus its funding lines. For example, a total of
            // 500,000 with 300,000 funded leaves 200,000, and a fully funded demand drops out. The
            // label falls back to the reference, then to the demand date.
            demands = candidates.Select(d => new DemandChoice(d.Id, d.Milestone?.Name ?? d.Reference ?? $"Demand of {d.DemandDate:d MMM}", d.DueDate,
                d.Total - d.Funding.Sum(f => f.Amount)))
                .Where(d => d.Outstanding > 0).ToList();
        }
        else
        {
            demands = [];
        }

        // Only the 24 latest bills by due date are shown, newest first.
        var billRows = await db.ScheduledTransactions.Where(s => s.LoanId == id)
            .OrderByDescending(s => s.DueDate).Take(24).ToListAsync(ct);

        var bills = billRows.Select(b => new LoanBillView(b.Id, b.DueDate, b.Amount, b.Description, b.Status, b.LinkedTransactionId)).ToList();

        // Borrower shares carry member ids; show the members' names with them.
        var members = await db.Members.Where(m => m.HouseholdId == householdId)
            .Select(m => new { m.Id, m.DisplayName }).ToListAsync(ct);

        // Names are matched in memory. A share whose member is not in the household shows as
        // "Member", and stored JSON that cannot be read gives no shares.
        var shares = Shares(loan.BorrowerSharesJson)
            .Select(s => (s.MemberId, members.FirstOrDefault(m => m.Id == s.MemberId)?.DisplayName ?? "Member", s.Percent))
            .ToList();

        return new LoanDetail(Summarise(loan, events, today), ToInput(loan), ToTermsInput(loan.Terms), schedule, eventViews, demands, bills, shares);
    }

    /// <summary>
    /// Institutions of Unknown kind are offered as lenders too. The rows are projected to an
    /// anonymous type in the query and turned into tuples after loading.
    /// </summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> ListLendersAsync(CancellationToken ct = default)
        => (await db.Institutions.Where(i => i.Kind == InstitutionKind.Lender || i.Kind == InstitutionKind.Unknown)
                .OrderBy(i => i.DisplayName).Select(i => new { i.Id, i.DisplayName }).ToListAsync(ct))
            .Select(i => (i.Id, i.DisplayName)).ToList();

    // ---------------- transactions ----------------

    public async Task<Guid> AddAsync(Guid householdId, LoanInput input, CancellationToken ct = default)
    {
        // Validation throws before any lookup or write, so bad input leaves the context untouched.
        Validate(input);

        // A lender name not yet known adds a new Institution to the context, which is saved with
        // the loan.
        var lender = await LenderAsync(input.LenderName, ct);

        // account.Id is read below after Add and before any save, to link the snapshot and the
        // loan to it.
        var account = new Account
        {
            HouseholdId = householdId, Name = input.Name.Trim(), Type = AccountType.Loan, AssetClass = AssetClass.Liability,
            MaskedNumber = input.MaskedAccountNumber, InstitutionId = lender?.Id, Currency = "INR", IconKey = "landmark",
            InterestRateApr = input.AnnualRatePercent
        };
        db.Accounts.Add(account);

        // A manual snapshot of zero on the start date opens the account's value history.
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = householdId, AccountId = account.Id, AsOfDate = input.StartDate, Value = 0, Source = ValuationSource.Manual
        });

        // New loans always start as Sanctioned. Apply then copies the remaining fields from the
        // input.
        var loan = new Loan
        {
            HouseholdId = householdId, AccountId = account.Id, Name = input.Name.Trim(), Status = LoanStatus.Sanctioned,
            InstitutionId = lender?.Id
        };

        Apply(loan, input);
        db.Loans.Add(loan);
        // An empty terms row is created alongside, so SetTermsAsync and the detail view normally
        // find one.
        db.LoanTerms.Add(new LoanTerms { HouseholdId = householdId, LoanId = loan.Id });

        // AddAsync saves without replaying or syncing bills. Status and bills catch up on the next
        // change that settles, or on RunAsync.
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return loan.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid id, LoanInput input, CancellationToken ct = default)
    {
        Validate(input);

        // FindAsync throws InvalidOperationException when the loan is missing or belongs to
        // another household.
        var loan = await FindAsync(householdId, id, ct);
        // A blank lender name clears the institution.
        loan.InstitutionId = (await LenderAsync(input.LenderName, ct))?.Id;
        Apply(loan, input);

        // The account mirrors the loan after Apply, so it gets the trimmed name and the blanked
        // masked number.
        var account = await db.Accounts.FirstAsync(a => a.Id == loan.AccountId, ct);
        account.Name = loan.Name;
        account.MaskedNumber = loan.MaskedAccountNumber;
        account.InstitutionId = loan.InstitutionId;
        account.InterestRateApr = loan.AnnualRatePercent;

        // Tenure, rate, dates or sanction may have changed, so the schedule, status and bills are
        // rebuilt.
        await SettleAsync(loan, ct);
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        // A missing loan returns false instead of throwing.
        var loan = await db.Loans.FirstOrDefaultAsync(l => l.Id == id && l.HouseholdId == householdId, ct);
        if (loan is null) return false;

        // Each event is reversed at the ledger before it goes.
        var events = await db.LoanEvents.Where(e => e.LoanId == id).ToListAsync(ct);
        // RemoveEventCoreAsync saves after each event, so a failure partway leaves the earlier
        // events already reversed and removed.
        foreach (var row in events) await RemoveEventCoreAsync(loan, row, ct);

        // Pending bills for the loan are removed too.
        db.ScheduledTransactions.RemoveRange(
            await db.ScheduledTransactions.Where(s => s.LoanId == id && s.Status == ScheduledTransactionStatus.Pending).ToListAsync(ct));

        var terms = await db.LoanTerms.FirstOrDefaultAsync(t => t.LoanId == id, ct);
        if (terms is not null) db.LoanTerms.Remove(terms);

        // The loan is removed before its account. A missing account is skipped rather than treated
        // as an error.
        db.Loans.Remove(loan);
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == loan.AccountId, ct);
        if (account is not null) db.Accounts.Remove(account);

        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return true;
    }

    /// <summary>
    /// A terms row is created if none exists. Blank turns whitespace text into null. This saves
    /// without replaying or resyncing bills.
    /// </summary>
    public async Task SetTermsAsync(Guid householdId, Guid id, LoanTermsInput t, CancellationToken ct = default)
    {
        var loan = await FindAsync(householdId, id, ct);
        var terms = await db.LoanTerms.FirstOrDefaultAsync(x => x.LoanId == id, ct);

        if (terms is null)
        {
            terms = new LoanTerms { HouseholdId = householdId, LoanId = id };
            db.LoanTerms.Add(terms);
        }

        terms.Benchmark = Blank(t.Benchmark);
        terms.SpreadPercent = t.SpreadPercent;
        terms.ResetFrequencyMonths = t.ResetFrequencyMonths;
        terms.ConversionFee = t.ConversionFee;
        terms.PrepaymentChargePercent = t.PrepaymentChargePercent;
        terms.ForeclosureChargePercent = t.ForeclosureChargePercent;
        terms.MinimumPartPrepayment = t.MinimumPartPrepayment;
        terms.MaxPrepaymentsPerYear = t.MaxPrepaymentsPerYear;
        terms.LockInMonths = t.LockInMonths;
        terms.PreEmiTerms = Blank(t.PreEmiTerms);
        terms.MoratoriumMonths = t.MoratoriumMonths;
        terms.InsurancePolicyId = t.InsurancePolicyId;
        terms.InsurancePremium = t.InsurancePremium;
        terms.InsurancePremiumFinanced = t.InsurancePremiumFinanced;
        terms.PenalInterestPercent = t.PenalInterestPercent;
        terms.DocumentsHeldByLender = Blank(t.DocumentsHeldByLender);
        terms.LienDetails = Blank(t.LienDetails);
        terms.Notes = Blank(t.Notes);

        await db.SaveChangesAsync(ct);
    }

    public async Task<DisbursementResult> RecordDisbursementAsync(Guid householdId, Guid id, DisbursementInput input, CancellationToken ct = default)
    {
        // The amount is checked before the loan is loaded.
        if (input.Amount <= 0) throw new ArgumentOutOfRangeException(nameof(input), "Enter an amount greater than zero.");

        var loan = await FindAsync(householdId, id, ct);

        // Disbursements may not exceed the sanction, with half a paisa of slack for rounding.
        var drawn = await db.LoanEvents.Where(e => e.LoanId == id && e.Kind == LoanEventKind.Disbursement).SumAsync(e => e.Amount, ct);
        // The sum counts every disbursement event, planned or actual. For example, with a sanction
        // of 5,000,000 and 4,800,000 drawn, 200,000.004 passes, while 200,010 fails with "Only
        // 200,000.00 …".
        if (drawn + input.Amount > loan.SanctionedAmount + 0.005m)
            throw new InvalidOperationException($"Only {loan.SanctionedAmount - drawn:#,0.00} of the sanction is left to release.");

        // "to borrower" is used only when no note was typed.
        var row = new LoanEventRow
        {
            HouseholdId = householdId, LoanId = id, Kind = LoanEventKind.Disbursement, Date = input.Date,
            Status = input.Status, Amount = input.Amount, Note = Blank(input.Note) ?? (input.ToBorrower ? "to borrower" : null),
            DemandId = input.DemandId
        };

        db.LoanEvents.Add(row);
        await projection.ApplyAsync(loan, row, null, null, ct);
        // The event row is saved before the funding line that refers to row.Id is created.
        await db.SaveChangesAsync(ct);

        // A paid disbursement against a builder demand is also booked as loan funding on the property,
        // and the buyer's own contribution is checked afterwards.
        string? warning = null;

        // Funding is booked only when a demand is chosen, the disbursement is Actual and the loan
        // has a property. Planned disbursements book nothing.
        if (input.DemandId is { } demandId && input.Status == LoanEventStatus.Actual && loan.PropertyId is { } propertyId)
        {
            await funding.PayAsync(householdId, propertyId, new FundingInput(
                input.Date, input.Amount, FundingSource.LoanDisbursement, demandId, null,
                null, null, row.Id, Blank(input.Note)), ct);

            // The margin warning is computed only in this branch, so other disbursements return a
            // null warning.
            warning = await MarginWarningAsync(propertyId, ct);
        }

        // Settling comes last, after funding, and the warning travels back with the new event id.
        await SettleAsync(loan, ct);
        return new DisbursementResult(row.Id, warning);
    }

    private async Task<string?> MarginWarningAsync(Guid propertyId, CancellationToken ct)
    {
        var propertyRow = await db.Properties.FirstOrDefaultAsync(p => p.Id == propertyId, ct);

        // No property, or no required percentage, means no warning.
        if (propertyRow?.RequiredOwnContributionPercent is not { } need)
            return null;

        // The buyer's own share is measured against what has been paid so far, not the agreed price.
        var lines = await db.FundingLines.Where(f => f.PropertyId == propertyId)
            .Select(f => new { f.Source, f.Amount }).ToListAsync(ct);

        var paid = lines.Sum(f => f.Amount);

        // Nothing paid yet gives no warning and avoids dividing by zero.
        if (paid <= 0) return null;

        // For example, 300,000 from own sources and 1,200,000 from loan disbursements gives paid
        // 1,500,000 and own = 20.0. The 0.05 slack means 24.95 or more counts as meeting 25, while
        // 24.9 produces the warning.
        var own = Math.Round(lines.Where(f => f.Source != FundingSource.LoanDisbursement).Sum(f => f.Amount) * 100 / paid, 1);

        return own + 0.05m < need
            ? $"Own contribution is {own:0.#}% of what has been paid; the lender expects {need:0.#}%."
            : null;
    }

    public async Task<Guid> RecordPrepaymentAsync(Guid householdId, Guid id, PrepaymentInput input, CancellationToken ct = default)
    {
        if (input.Amount <= 0) throw new ArgumentOutOfRangeException(nameof(input), "Enter an amount greater than zero.");

        var loan = await FindAsync(householdId, id, ct);

        // Prepayments are always recorded as Actual. Charges and mode travel on the row for the
        // replay.
        var row = new LoanEventRow
        {
            HouseholdId = householdId, LoanId = id, Kind = LoanEventKind.Prepayment, Date = input.Date,
            Status = LoanEventStatus.Actual, Amount = input.Amount, PrepaymentMode = input.Mode, Charges = input.Charges,
            Note = Blank(input.Note)
        };

        db.LoanEvents.Add(row);

        // No period or ledger transaction is passed, unlike repayments.
        await projection.ApplyAsync(loan, row, null, null, ct);
        await SettleAsync(loan, ct);
        return row.Id;
    }

    public async Task<Guid> RecordRateChangeAsync(Guid householdId, Guid id, RateChangeInput input, CancellationToken ct = default)
    {
        // A rate of zero is allowed and only negatives are rejected.
        if (input.NewAnnualRatePercent < 0) throw new ArgumentOutOfRangeException(nameof(input));

        var loan = await FindAsync(householdId, id, ct);

        // The rate change row is not passed to the projection. It affects figures only through the
        // replay in SettleAsync.
        var row = new LoanEventRow
        {
            HouseholdId = householdId, LoanId = id, Kind = LoanEventKind.RateChange, Date = input.Date,
            Status = LoanEventStatus.Actual, NewAnnualRatePercent = input.NewAnnualRatePercent, ResetMode = input.Mode,
            Note = Blank(input.Note)
        };

        db.LoanEvents.Add(row);

        // The account's rate is set to the new figure when the change is recorded, whatever the
        // event's date.
        var account = await db.Accounts.FirstAsync(a => a.Id == loan.AccountId, ct);
        account.InterestRateApr = input.NewAnnualRatePercent;

        await SettleAsync(loan, ct);
        return row.Id;
    }

    /// <returns>Our id for the booking, not the ledger's — the caller needs this one to undo.</returns>
    public async Task<Guid> RecordRepaymentAsync(Guid householdId, Guid id, DateOnly date, decimal amount, string? note, CancellationToken ct = default)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));

        var loan = await FindAsync(householdId, id, ct);
        // The repayment has no bill or ledger transaction, so it stands on its own in the event
        // list.
        var row = await AddRepaymentAsync(loan, date, amount, billId: null, transactionId: null, note: Blank(note), ct);

        await SettleAsync(loan, ct);
        return row.Id;
    }

    public async Task SetEmiStartAsync(Guid householdId, Guid id, DateOnly? date, CancellationToken ct = default)
    {
        var loan = await FindAsync(householdId, id, ct);
        // A null date clears the EMI start, and the replay then decides the phase.
        loan.EmiStartDate = date;
        await SettleAsync(loan, ct);
    }

    public async Task<bool> RemoveEventAsync(Guid householdId, Guid eventId, CancellationToken ct = default)
    {
        // The event lookup is scoped to the household, and FindAsync then loads its loan the same
        // way.
        var row = await db.LoanEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.HouseholdId == householdId, ct);
        if (row is null) return false;

        var loan = await FindAsync(householdId, row.LoanId, ct);
        await RemoveEventCoreAsync(loan, row, ct);
        await SettleAsync(loan, ct);
        return true;
    }

    // ---------------- catch-up ----------------

    public async Task RunAsync(Guid householdId, DateOnly today, CancellationToken ct = default)
    {
        // Only loans in Sanctioned, PartiallyDisbursed or FullyDisbursed status are caught up. The
        // whole household is saved once at the end.
        var loans = await db.Loans.Include(l => l.Institution)
            .Where(l => l.HouseholdId == householdId
                        && (l.Status == LoanStatus.FullyDisbursed || l.Status == LoanStatus.Sanctioned || l.Status == LoanStatus.PartiallyDisbursed))
            .ToListAsync(ct);

        foreach (var loan in loans)
        {
            var events = await EventsAsync(loan.Id, ct);
            var schedule = Replay(loan, events);

            // Status and bills use the caller's today, while the replay horizon still uses the
            // clock's Today.
            UpdateStatus(loan, schedule, today);
            await bills.SyncAsync(loan, schedule, today, ct);

            loan.CaughtUpTo = today;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task OnBillSettledAsync(ScheduledTransaction bill, Guid? transactionId, ScheduledTransactionStatus status, CancellationToken ct = default)
    {
        // Only Done bills that belong to a loan lead to a repayment. Anything else returns without
        // change.
        if (bill.LoanId is not { } loanId || status != ScheduledTransactionStatus.Done) return;

        var loan = await db.Loans.Include(l => l.Institution).FirstOrDefaultAsync(l => l.Id == loanId, ct);
        if (loan is null) return;

        // Prefer the amount actually taken off the account over the billed figure.
        var amount = Math.Abs(bill.Amount);

        if (transactionId is { } tid)
        {
            // For example, a bill of -25,000 paid by a transaction of -25,150 records 25,150. A
            // missing transaction or a zero amount keeps 25,000.
            var taken = await db.Transactions.Where(t => t.Id == tid).Select(t => (decimal?)t.Amount).FirstOrDefaultAsync(ct);
            if (taken is { } value && value != 0) amount = Math.Abs(value);
        }

        // The repayment is dated on the bill's due date, not on the transaction's date.
        await AddRepaymentAsync(loan, bill.DueDate, amount, bill.Id, transactionId, note: null, ct);
        await SettleAsync(loan, ct);
    }

    // ---------------- internals ----------------

    private async Task<LoanEventRow> AddRepaymentAsync(Loan loan, DateOnly date, decimal amount, Guid? billId, Guid? transactionId, string? note, CancellationToken ct)
    {
        // The row links back to the bill, so the schedule can match it to the billed period.
        var row = new LoanEventRow
        {
            HouseholdId = loan.HouseholdId, LoanId = loan.Id, Kind = LoanEventKind.Repayment, Date = date,
            Status = LoanEventStatus.Actual, Amount = amount, ScheduledTransactionId = billId,
            Note = note
        };

        db.LoanEvents.Add(row);

        // The period the repayment falls in is taken from a replay that already includes it.
        var events = (await EventsAsync(loan.Id, ct)).ToList();
        events.Add(row);
        var schedule = Replay(loan, events);

        // PeriodFor may return null when the date falls outside every period. The projection
        // receives that null as it is.
        await projection.ApplyAsync(loan, row, PeriodFor(schedule, date), transactionId, ct);
        row.PrincipalTransactionId = transactionId;

        return row;
    }

    private async Task RemoveEventCoreAsync(Loan loan, LoanEventRow row, CancellationToken ct)
    {
        // The order is: reverse the ledger postings, remove any funding line booked from the
        // event, remove the row, then save.
        await projection.ReverseAsync(loan, row, ct);

        // Funding booked from this event goes with it.
        var ourLine = await db.FundingLines.FirstOrDefaultAsync(f => f.LoanEventId == row.Id, ct);
        if (ourLine is not null) await funding.RemoveAsync(loan.HouseholdId, ourLine.Id, ct);

        db.LoanEvents.Remove(row);
        await db.SaveChangesAsync(ct);
    }

    private async Task SettleAsync(Loan loan, CancellationToken ct)
    {
        // This first save lets EventsAsync read back rows just added or removed.
        await db.SaveChangesAsync(ct);

        var events = await EventsAsync(loan.Id, ct);
        var schedule = Replay(loan, events);

        // Ledger postings are re-split against the fresh schedule before the status and bills are
        // derived from it.
        await projection.ResplitAsync(loan, events, schedule, ct);

        UpdateStatus(loan, schedule, Today);
        await bills.SyncAsync(loan, schedule, Today, ct);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
    }

    /// <summary>
    /// For example, with a sanction of 5,000,000, a disbursed total of 4,999,999.996 counts as
    /// fully disbursed because of the half-paisa slack.
    /// </summary>
    private static void UpdateStatus(Loan loan, LoanSchedule schedule, DateOnly today)
    {
        // These states are left as they are.
        if (loan.Status is LoanStatus.Closed or LoanStatus.Foreclosed or LoanStatus.Transferred)
            return;

        // Closed once the replay's closure date has passed on a loan that was drawn.
        if (schedule.ClosureDate is { } c && c <= today && schedule.TotalDisbursed > 0)
        {
            // A drawn loan whose replayed closure date has passed is closed automatically. An
            // undrawn one never closes this way.
            loan.Status = LoanStatus.Closed;
            return;
        }

        // Nothing drawn means Sanctioned. Otherwise the status is full or partial, measured
        // against the sanction.
        loan.Status = schedule.TotalDisbursed <= 0
            ? LoanStatus.Sanctioned
            : schedule.TotalDisbursed + 0.005m >= loan.SanctionedAmount ? LoanStatus.FullyDisbursed : LoanStatus.PartiallyDisbursed;
    }

    /// <summary>The period a date falls in, or else the one ending on it.</summary>
    internal static LoanPeriod? PeriodFor(LoanSchedule schedule, DateOnly date)
        => schedule.Periods.FirstOrDefault(p => p.To >= date && p.From < date) ?? schedule.Periods.FirstOrDefault(p => p.To == date);

    private Task<Institution?> LenderAsync(string? name, CancellationToken ct)
        => LenderAsync(db, name, ct);

    /// <summary>
    /// The lender is matched on the trimmed display name. When there is no match, a Lender is added
    /// to the context but not saved here; the caller's save stores it.
    /// </summary>
    internal static async Task<Institution?> LenderAsync(ITeldaRexDbContext db, string? name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var trimmed = name.Trim();
        var existing = await db.Institutions.FirstOrDefaultAsync(i => i.DisplayName == trimmed, ct);
        if (existing is not null) return existing;

        // Letters and digits are upper-cased and everything else becomes an underscore, so "North
        // Star" becomes "NORTH_STAR".
        var code = new string(trimmed.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        var institution = new Institution { Code = code, DisplayName = trimmed, Kind = InstitutionKind.Lender };
        db.Institutions.Add(institution);
        return institution;
    }

    /// <summary>
    /// Rows come back in no set order, and LoanReplay receives them that way.
    /// </summary>
    private async Task<List<LoanEventRow>> EventsAsync(Guid loanId, CancellationToken ct)
        => await db.LoanEvents.Where(e => e.LoanId == loanId).ToListAsync(ct);

    /// <summary>
    /// The schedule runs to 13 months past the clock's Today.
    /// </summary>
    private LoanSchedule Replay(Loan loan, IEnumerable<LoanEventRow> rows)
        => LoanReplay.Run(loan.ToSpec(), rows.Select(r => r.ToEvent()), Today.AddMonths(13));

    private LoanSummary Summarise(Loan loan, IReadOnlyList<LoanEventRow> rows, DateOnly today)
    {
        var schedule = Replay(loan, rows);

        // The saving from prepayment is measured against a replay without them.
        var saved = rows.Any(r => r.Kind == LoanEventKind.Prepayment)
            ? schedule.InterestSavedAgainst(Replay(loan, rows.Where(r => r.Kind != LoanEventKind.Prepayment)))
            : 0m;

        var due = schedule.NextDue(today);
        var lastPaid = schedule.Periods.LastOrDefault(p => p.To <= today);
        // since is the end of the last period on or before today. For example, with the last
        // period ending 5 Mar and today 20 Mar, a 100,000 prepayment dated 10 Mar is subtracted,
        // while a disbursement dated 25 Mar is not counted yet.
        var since = lastPaid?.To ?? DateOnly.MinValue;

        // Paid instalments already reduced the balance through their own breakdown, so only the
        // non-period movements (disbursals, prepayments) are added — and only up to today,
        // so a future disbursal does not show until its date passes.
        var balance = schedule.OutstandingOn(today) + rows
            .Where(r => r.Date > since && r.Date <= today && r.Status == LoanEventStatus.Actual)
            .Sum(r => r.Kind switch
            {
                LoanEventKind.Disbursement => r.Amount,
                LoanEventKind.Prepayment => -r.Amount,
                _ => 0m
            });

        // Before the first period has run, the replay's figure stands on its own.
        if (lastPaid is null) balance = schedule.OutstandingOn(today);

        // Interest on paid periods in the current financial year, as the replay assigned it.
        var fy = FinancialYear.Of(today);
        // FinancialYear.Of assigns today to a year, and periods tagged with that year and Actual
        // status supply the interest.
        var interestThisYear = schedule.Periods.Where(p => p.FinancialYear == fy && p.Status == LoanEventStatus.Actual).Sum(p => p.Interest);
        var paidSoFar = schedule.Periods.Where(p => p.Status == LoanEventStatus.Actual).ToList();

        // With no next instalment, the phase is EMI once the EMI start date has been reached, and
        // pre-EMI otherwise.
        var phase = due?.Phase
            ?? (loan.EmiStartDate is { } s && today >= s ? RepaymentPhase.Emi : RepaymentPhase.PreEmi);

        // The balance is clamped at zero. Remaining instalments count the periods ending after
        // today. Principal repaid adds total prepayments to the principal of paid periods.
        return new LoanSummary(
            loan.Id, loan.Name, loan.Institution?.DisplayName, loan.Kind, loan.Status, loan.PropertyId, loan.Property?.Name,
            loan.SanctionedAmount, schedule.TotalDisbursed, Math.Max(0, balance), schedule.CurrentEmi, schedule.CurrentRatePercent,
            phase, due is null ? null : new NextInstalment(due.To, due.Payment, due.Phase, due.Interest, due.Principal),
            schedule.EmiStart, schedule.ClosureDate, schedule.OriginalClosureDate,
            schedule.Periods.Count(p => p.To > today),
            paidSoFar.Sum(p => p.Principal) + schedule.TotalPrepaid,
            paidSoFar.Sum(p => p.Interest), interestThisYear, saved, schedule.Notes);
    }

    private static void Validate(LoanInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new ArgumentException("Give the loan a name.", nameof(i));
        if (i.SanctionedAmount <= 0) throw new ArgumentOutOfRangeException(nameof(i), "The sanctioned amount must be positive.");
        if (i.TenureMonths <= 0) throw new ArgumentOutOfRangeException(nameof(i), "The tenure must be at least one month.");
        if (i.AnnualRatePercent < 0) throw new ArgumentOutOfRangeException(nameof(i), "The rate cannot be negative.");
        // Every month has days 1 to 28, so a payment day in that range exists in every month.
        if (i.PaymentDay is < 1 or > 28) throw new ArgumentOutOfRangeException(nameof(i), "The payment day must be between 1 and 28.");

        // For example, shares of 60 and 40.04 pass, while 60 and 40.1 fail. An empty or null share
        // list skips the check.
        if (i.Shares is { Count: > 0 } shares && Math.Abs(shares.Sum(s => s.Percent) - 100) > 0.05m)
            throw new ArgumentException("Borrower shares must add up to 100%.", nameof(i));
    }

    /// <summary>
    /// Apply sets neither the institution nor the status; callers handle those. Shares are stored
    /// as JSON, or as null when there are none.
    /// </summary>
    private static void Apply(Loan l, LoanInput i)
    {
        l.Name = i.Name.Trim();
        l.Kind = i.Kind;
        l.MaskedAccountNumber = Blank(i.MaskedAccountNumber);
        l.SanctionedAmount = i.SanctionedAmount;
        l.TenureMonths = i.TenureMonths;
        l.AnnualRatePercent = i.AnnualRatePercent;
        l.RateType = i.RateType;
        l.StartDate = i.StartDate;
        l.PaymentDay = i.PaymentDay;
        l.Disbursement = i.Disbursement;
        l.Repayment = i.Repayment;
        l.InterestMethod = i.InterestMethod;
        l.DayCount = i.DayCount;
        l.DefaultResetMode = i.DefaultResetMode;
        l.EmiDecimals = i.EmiDecimals;
        l.EmiStartDate = i.EmiStartDate;
        l.PropertyId = i.PropertyId;
        l.PayingAccountId = i.PayingAccountId;
        l.BorrowerSharesJson = i.Shares is { Count: > 0 } ? JsonSerializer.Serialize(i.Shares) : null;
        l.Notes = Blank(i.Notes);
    }

    /// <summary>
    /// The lender name comes from the included Institution, so it is null when that was not loaded
    /// or is unset.
    /// </summary>
    private static LoanInput ToInput(Loan l) => new(
        l.Name, l.Kind, l.Institution?.DisplayName, l.MaskedAccountNumber, l.SanctionedAmount, l.TenureMonths, l.AnnualRatePercent, l.RateType,
        l.StartDate, l.PaymentDay, l.Disbursement, l.Repayment, l.InterestMethod, l.DayCount, l.DefaultResetMode, l.EmiDecimals, l.EmiStartDate,
        l.PropertyId, l.PayingAccountId, Shares(l.BorrowerSharesJson), l.Notes);

    /// <summary>
    /// A loan without a terms row gets all-null terms, with the financed flag false.
    /// </summary>
    private static LoanTermsInput ToTermsInput(LoanTerms? t) => t is null
        ? new LoanTermsInput(null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null)
        : new LoanTermsInput(t.Benchmark, t.SpreadPercent, t.ResetFrequencyMonths, t.ConversionFee, t.PrepaymentChargePercent, t.ForeclosureChargePercent,
            t.MinimumPartPrepayment, t.MaxPrepaymentsPerYear, t.LockInMonths, t.PreEmiTerms, t.MoratoriumMonths, t.InsurancePolicyId, t.InsurancePremium,
            t.InsurancePremiumFinanced, t.PenalInterestPercent, t.DocumentsHeldByLender, t.LienDetails, t.Notes);

    /// <summary>
    /// Null, blank or malformed JSON gives an empty list rather than an error. Property names match
    /// without regard to case.
    /// </summary>
    public static IReadOnlyList<BorrowerShare> Shares(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            return JsonSerializer.Deserialize<List<BorrowerShare>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Institution and Property are included because Summarise and status updates read them later.
    /// </summary>
    private async Task<Loan> FindAsync(Guid householdId, Guid id, CancellationToken ct)
        => await db.Loans.Include(l => l.Institution).Include(l => l.Property)
               .FirstOrDefaultAsync(l => l.Id == id && l.HouseholdId == householdId, ct)
           ?? throw new InvalidOperationException("Loan not found.");

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
