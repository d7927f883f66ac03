using Microsoft.AspNetCore.Components;
using TeldaRex.Domain.Enums;
using TeldaRex.Application.Accounts;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The "which account?" step: pick an existing account or describe a new one.
/// </summary>
public partial class AccountTarget
{
    /// <summary>The choice being made; the parent owns it, this renders and edits it.</summary>
    [Parameter, EditorRequired] public AccountTargetChoice Choice { get; set; } = null!;

    /// <summary>The accounts that can be picked.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<AccountSummary> Accounts { get; set; } = Array.Empty<AccountSummary>();

    /// <summary>Whether the kind of an account may be edited here.</summary>
    [Parameter] public bool AllowKindEdit { get; set; } = true;

    /// <summary>Fired after any edit so the parent can re-evaluate.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>One radio group name per instance.</summary>
    private readonly string _group = "atarget-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// True while the existing-account picker is shown rather than the summary.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// Null when no id is chosen or the chosen id is no longer among the given accounts.
    /// </summary>
    private AccountSummary? Existing =>
        Choice.ExistingAccountId is { } id ? Accounts.FirstOrDefault(a => a.Id == id) : null;

    protected override void OnInitialized()
    {
        // A choice that is neither new nor pointing at an account opens straight into editing.
        if (!Choice.CreateNew && Choice.ExistingAccountId is null) _editing = true;
    }

    private async Task PickExisting()
    {
        Choice.CreateNew = false;
        Choice.AutoMatched = false;
        // With exactly one account and none chosen, that account is preselected to save a step.
        if (Choice.ExistingAccountId is null && Accounts.Count == 1)
            Choice.ExistingId = Accounts[0].Id.ToString();
        _editing = true;
        await OnChanged.InvokeAsync();
    }

    private async Task OnExistingPicked(ChangeEventArgs e)
    {
        // A cleared select gives an empty id rather than null; either way the choice is now a
        // manual one.
        Choice.ExistingId = e.Value?.ToString() ?? "";
        Choice.AutoMatched = false;
        await OnChanged.InvokeAsync();
    }

    private async Task Done()
    {
        _editing = false;
        await OnChanged.InvokeAsync();
    }
}
