/*
 * Code-behind for a Razor page that shows the household's savings goals. LoadAsync gathers a goal
 * summary, a coach suggestion built from it, this month's goal contributions from the ledger, and
 * up to four pending outgoing scheduled payments. One shared set of form fields serves both adding
 * and editing: OpenAdd or OpenEdit fills them, and SaveAsync turns them into a NewSavingsGoal.
 * Applying a suggestion, saving and deleting each call LoadAsync afterwards, so the page shows
 * fresh data after every change.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Savings;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Application.Transactions;

namespace TeldaRex.App.Components.Pages;

/// <summary>Goals — what the household is saving toward (savings &amp; contributions).</summary>
public partial class Goals
{
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IScheduledTransactionService Scheduled { get; set; } = default!;
    [Inject] private LedgerService Ledger { get; set; } = default!;
    [Inject] private ISavingsGoalService GoalSvc { get; set; } = default!;

    private IReadOnlyList<LedgerEntry> _contributions = Array.Empty<LedgerEntry>();
    private IReadOnlyList<ScheduledTransactionDto> _scheduled = Array.Empty<ScheduledTransactionDto>();

    private SavingsSummary? _summary;
    private CoachSuggestion? _coach;
    private bool _showForm;
    /// <summary>
    /// Null means the form adds a new goal; a value means SaveAsync updates the goal with that id.
    /// </summary>
    private Guid? _editId;
    private string _name = "";
    private decimal _target;
    private decimal _opening;
    /// <summary>
    /// Zero stands for "no planned monthly amount", and SaveAsync sends null in that case.
    /// </summary>
    private decimal _planned;
    private DateTime? _targetDate;
    private string _icon = "target";
    private string? _error;

    private static readonly string[] RingColors =
        { "var(--brand-500)", "var(--gold-600)", "var(--brand-900)", "var(--sage)" };

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static DateOnly MonthStart => new(Today.Year, Today.Month, 1);
    /// <summary>
    /// Adds one month to the first day and steps back one day, giving the month's last day whatever
    /// its length.
    /// </summary>
    private static DateOnly MonthEnd => MonthStart.AddMonths(1).AddDays(-1);

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var hh = Session.HouseholdId;
        _summary = await GoalSvc.GetSummaryAsync(hh);
        _coach = SavingsCoach.Suggest(_summary.Goals, Today);

        // Contributions of the open month — ledger entries carrying SavingsGoalId.
        var ledger = await Ledger.GetAsync(hh, null, null, null, LedgerDirection.All, null, from: MonthStart, to: MonthEnd, take: 1000);
        // Only entries linked to a goal count, newest first; at most 1000 ledger entries for the
        // month are fetched.
        _contributions = ledger.Where(e => e.SavingsGoalId is not null).OrderByDescending(e => e.Date).ToList();

        // Pending outgoing scheduled payments, soonest first.
        var scheduled = await Scheduled.ListAsync(hh);
        _scheduled = scheduled
            .Where(s => s.IsPending && !s.IsIncome)
            .OrderBy(s => s.DueDate)
            .Take(4)
            .ToList();
    }

    private async Task ApplySuggestionAsync()
    {
        // Nothing happens when the coach had no suggestion.
        if (_coach is null) return;
        await GoalSvc.SetPlannedMonthlyAsync(Session.HouseholdId, _coach.GoalId, _coach.SuggestedMonthly);
        // Reloading refreshes the summary and also produces a new suggestion from the updated
        // plan.
        await LoadAsync();
    }

    private string Subtitle
    {
        get
        {
            // Contribution amounts are negated before the check, so entries of -500 and -1500 give
            // a saved total of 2000 and the compact-amount message. A total of zero or less shows
            // the generic line.
            var saved = -_contributions.Sum(c => c.AmountInr);
            return saved <= 0
                ? "Funded progress toward what the household is saving for."
                : Money.Compact(saved) + " added across goals this month — every rupee counts.";
        }
    }

    private string EtaLabel(SavingsGoalDto g)
    {
        if (g.IsComplete) return "Reached";
        var eta = g.Eta(Today);
        if (eta is null) return "no date set";
        // With no planned monthly amount the ETA gets the prefix "aiming for"; with a plan only
        // the month and year are shown.
        return g.PlannedMonthly is null ? $"aiming for {eta.Value:MMM yyyy}" : eta.Value.ToString("MMM yyyy");
    }

    private static string Mark(string title)
    {
        var letters = new string(title.Where(char.IsLetter).ToArray());
        // Keeps only letters and uses the first two in upper case, so "Car fund" gives "CA". A
        // single letter is used alone, and no letters gives the ring symbol.
        return letters.Length < 2 ? (letters.Length == 1 ? letters.ToUpperInvariant() : "◎") : letters[..2].ToUpperInvariant();
    }

    private void OpenAdd()
    {
        _editId = null;
        _name = "";
        _target = 0m;
        _opening = 0m;
        _planned = 0m;
        _targetDate = null;
        _icon = "target";
        _error = null;
        _showForm = true;
    }

    private void OpenEdit(SavingsGoalDto goal)
    {
        _editId = goal.Id;
        _name = goal.Name;
        _target = goal.Target;
        _opening = goal.Opening;
        _planned = goal.PlannedMonthly ?? 0m;
        // The goal's DateOnly becomes a DateTime at midnight for the form, and SaveAsync converts
        // it back.
        _targetDate = goal.TargetDate?.ToDateTime(TimeOnly.MinValue);
        _icon = Display.GoalIcon(goal.IconKey);
        _error = null;
        _showForm = true;
    }

    private void CloseForm()
    {
        _showForm = false;
        _editId = null;
        _error = null;
    }

    private async Task SaveAsync()
    {
        _error = null;
        try
        {
            var dto = new NewSavingsGoal(
                _name,
                _target,
                _targetDate is { } d ? DateOnly.FromDateTime(d) : null,
                _icon,
                _opening,
                _planned > 0m ? _planned : null);

            if (_editId is { } id)
                await GoalSvc.UpdateAsync(Session.HouseholdId, id, dto);
            else
                await GoalSvc.AddAsync(Session.HouseholdId, dto);

            // The form closes and data reloads only after a successful save. An exception leaves
            // the form open and shows its message.
            CloseForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task DeleteAsync(Guid id)
    {
        await GoalSvc.DeleteAsync(Session.HouseholdId, id);
        // Closing the form clears _editId, so it no longer refers to the deleted goal.
        CloseForm();
        await LoadAsync();
    }
}
