using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Budgeting;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Give a recurring charge your own name. The merchant a card statement prints is often not the
/// name of the thing, so renaming is what makes the budget readable.
/// </summary>
public partial class SubscriptionNameDialog
{
    [Parameter, EditorRequired] public DetectedSubscription Subscription { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ISubscriptionService Subscriptions { get; set; } = default!;

    private string _name = "";

    /// <summary>
    /// Seeds the field once from the current name; later parameter changes do not overwrite what
    /// the user typed.
    /// </summary>
    protected override void OnInitialized() => _name = Subscription.Name;

    /// <summary>
    /// A null name is sent by the reset button; Save stays disabled while the name is blank.
    /// </summary>
    private async Task SaveAsync(string? name)
    {
        // Renaming is keyed on the household and the statement's merchant key, not the detected
        // display name.
        await Subscriptions.RenameAsync(Session.HouseholdId, Subscription.MerchantKey, name);
        await OnSaved.InvokeAsync();
    }
}
