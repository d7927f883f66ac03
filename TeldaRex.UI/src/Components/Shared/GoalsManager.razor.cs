/*
 * Backs the savings-goals section by loading the household's goal summary on init and writing
 * changes through the injected goal service. Add and edit share one set of form fields, and a set
 * _editId turns a save into an update. After a successful save or delete, it closes the form,
 * reloads the summary, then raises OnChanged.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Savings;

namespace TeldaRex.App.Components.Shared;

/// <summary>The goals section — your savings goals and their progress.</summary>
public partial class GoalsManager
{
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ISavingsGoalService Goals { get; set; } = default!;

    /// <summary>Fired after a goal is added, edited or removed, so the page can refresh.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    private SavingsSummary? _summary;
    private bool _showForm;
    /// <summary>
    /// Null means the form creates a new goal; a value sends SaveAsync to UpdateAsync for that id.
    /// </summary>
    private Guid? _editId;
    private string _name = "";
    private decimal _target;
    private decimal _opening;
    private DateTime? _targetDate;
    private string _icon = "target";
    private string? _error;
    private decimal? _planned;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync() =>
        _summary = await Goals.GetSummaryAsync(Session.HouseholdId);

    private void OpenAdd()
    {
        _editId = null;
        _name = "";
        _target = 0;
        _opening = 0;
        _targetDate = null;
        _icon = "target";
        _error = null;
        _planned = null;
        _showForm = true;
    }

    private void OpenEdit(SavingsGoalDto goal)
    {
        _editId = goal.Id;
        _name = goal.Name;
        _target = goal.Target;
        _opening = goal.Opening;
        // The DTO date is a DateOnly but the form binds a DateTime, so it becomes midnight of that
        // day; SaveAsync converts it back.
        _targetDate = goal.TargetDate?.ToDateTime(TimeOnly.MinValue);
        _icon = Display.GoalIcon(goal.IconKey);
        _error = null;
        _planned = goal.PlannedMonthly;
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
            var input = new NewSavingsGoal(
                _name,
                _target,
                _targetDate is { } d ? DateOnly.FromDateTime(d) : null,
                _icon,
                _opening,
                _planned);

            if (_editId is { } id)
                await Goals.UpdateAsync(Session.HouseholdId, id, input);
            else
                await Goals.AddAsync(Session.HouseholdId, input);

            // Reloading before raising OnChanged means this component's summary is already current
            // when the parent reacts.
            CloseForm();
            await LoadAsync();
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            // The form stays open with its fields intact and shows the exception message.
            _error = ex.Message;
        }
    }

    private async Task DeleteAsync(Guid id)
    {
        await Goals.DeleteAsync(Session.HouseholdId, id);
        // Closing the form also clears any edit id that pointed at the removed goal.
        CloseForm();
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Clamps progress to 0..1 and keeps at most one decimal in invariant culture, so 0.4567 gives
    /// "45.7%" and 1.3 gives "100%".
    /// </summary>
    private static string Pct(double progress) =>
        (Math.Clamp(progress, 0, 1) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
