/*
 * Dialog for editing one category's budget for one month: it loads the current cell, lets the user
 * pick an amount and whether the change covers only this month or carries forward, then saves or
 * resets through IBudgetService. Parameters come from the parent, and the session supplies the
 * household. Later one-off months are fetched on open so the dialog can name them.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Budgeting;

namespace TeldaRex.App.Components.Shared;

public partial class BudgetCellDialog : ComponentBase
{
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    [Parameter, EditorRequired] public Guid CategoryId { get; set; }
    [Parameter, EditorRequired] public DateOnly Month { get; set; }
    [Parameter] public BudgetCell? Cell { get; set; }

    /// <summary>The standing budget a one-off month goes back to when reset.</summary>
    [Parameter] public decimal Standing { get; set; }
    [Parameter] public bool Income { get; set; }
    [Parameter] public string? Note { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IBudgetService Budgets { get; set; } = null!;

    private decimal? _amount;
    private string? _amountText;
    private BudgetChangeScope _scope = BudgetChangeScope.FromThisMonth;
    private IReadOnlyList<DateOnly> _later = [];
    private bool _replaceLater;
    private bool _saving;
    private string? _error;

    /// <summary>
    /// Clamps to zero, so an empty or negative entry (for example -50) is saved as 0.
    /// </summary>
    private decimal Amount => Math.Max(0m, _amount ?? 0m);

    protected override async Task OnInitializedAsync()
    {
        // A zero amount opens as an empty field; dividing by one with many decimal places drops
        // trailing zeros, so 1500.00 shows as 1500.
        _amount = Cell?.Amount == 0 ? null : Cell?.Amount / 1.0000000000000000000000000000m;
        // A month that is already a one-off stays one-off by default.
        _scope = Cell?.IsException == true ? BudgetChangeScope.ThisMonth : BudgetChangeScope.FromThisMonth;
        AmountChanged();
        _later = await Budgets.LaterExceptionsAsync(Session.HouseholdId, CategoryId, Month);
    }

    /// <summary>
    /// From 100000 upward, the amount is echoed through Money.Inr0 with " a month"; smaller amounts
    /// show no echo.
    /// </summary>
    private void AmountChanged() => _amountText = Amount >= 100000 ? Money.Inr0(Amount) + " a month" : null;

    /// <summary>
    /// Three or more later months collapse to a count, for example "3 later months".
    /// </summary>
    private string LaterText => _later.Count switch
    {
        1 => _later[0].ToString("MMMM yyyy"),
        2 => $"{_later[0]:MMMM yyyy} and {_later[1]:MMMM yyyy}",
        _ => $"{_later.Count} later months",
    };

    private async Task SaveAsync()
    {
        _error = null;
        _saving = true;
        try
        {
            // OnSaved runs only after the call succeeds; any failure leaves its message in _error
            // instead.
            await Budgets.SetAmountAsync(Session.HouseholdId, CategoryId, Month, Amount, _scope, _replaceLater);
            await OnSaved.InvokeAsync();
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _saving = false; }
    }

    private async Task ResetAsync()
    {
        await Budgets.ClearExceptionAsync(Session.HouseholdId, CategoryId, Month);
        await OnSaved.InvokeAsync();
    }
}
