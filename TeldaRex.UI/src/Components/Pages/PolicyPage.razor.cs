using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// One policy: its details, an edit of them, its status, the cash-value link, its documents and the
/// chat about them. Insurance's cards, the premium bills and the reminders all open it.
/// </summary>
public partial class PolicyPage
{
    [Parameter] public Guid Id { get; set; }
    [Inject] private AssistantFlow Assistant { get; set; } = default!;
    [Inject] private Toasts Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IAppPlatform Platform { get; set; } = default!;
    [Inject] private IInsurancePolicyService Policies { get; set; } = default!;
    [Inject] private IPolicyDocumentService Docs { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;
    [Inject] private IManualAssetService ManualAssets { get; set; } = default!;

    private PolicyDetail? _detail;
    private IReadOnlyList<PolicyDocumentInfo> _docs = Array.Empty<PolicyDocumentInfo>();
    private IReadOnlyList<AccountSummary> _accounts = Array.Empty<AccountSummary>();
    private IReadOnlyList<ManualAssetView> _assets = Array.Empty<ManualAssetView>();
    private bool _editing;
    private bool _adding;
    private bool _confirmDelete;
    private bool _busy;
    private string? _docNote;

    /// <summary>
    /// Loads on every parameter change, so a duplicate upload that belongs to another policy (sent
    /// there through OnCommitted) shows that policy rather than this one.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _editing = _adding = _confirmDelete = false;
        _docNote = null;
        await LoadAsync();
    }

    /// <summary>
    /// Every figure comes back from the services after each change. A policy that is not this
    /// household's (or is gone) sends the user back to the list.
    /// </summary>
    private async Task LoadAsync()
    {
        var household = Session.HouseholdId;
        _detail = await Policies.GetAsync(household, Id);
        if (_detail is null) { Nav.NavigateTo("insurance"); return; }
        Assistant.SetPage(new TeldaRex.Application.Assistant.PageContext("Insurance", Detail: _detail.Summary.PlanName));
        _docs = await Docs.ListForPolicyAsync(household, Id);
        // The accounts and manual assets are only needed to pick where the cash value is carried.
        if (_detail.Summary.Category.HasCashValue())
        {
            _accounts = await Accounts.ListAsync(household);
            _assets = await ManualAssets.ListAsync(household);
        }
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Insurer, policy number and policyholder, as far as they are known.</summary>
    private static string Sub(PolicySummary s)
    {
        var parts = new List<string> { s.InsurerName ?? "Insurer not set" };
        if (!string.IsNullOrEmpty(s.PolicyNumber)) parts.Add("No. " + s.PolicyNumber);
        if (!string.IsNullOrEmpty(s.MemberName)) parts.Add(s.MemberName);
        return string.Join(" · ", parts);
    }

    // ── Edit, status, delete ────────────────────────────────────────────

    private async Task SaveAsync(PolicyInput input)
    {
        _busy = true;
        try
        {
            await Policies.UpdateAsync(Session.HouseholdId, Id, input);
            _editing = false;
            await LoadAsync();
            Toasts.Show("Policy saved");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    private async Task SetStatusAsync(ChangeEventArgs e)
    {
        if (!Enum.TryParse<PolicyStatus>(e.Value?.ToString(), out var status)) return;
        try
        {
            await Policies.SetStatusAsync(Session.HouseholdId, Id, status);
            await LoadAsync();
            Toasts.Show("Status set to " + Display.PolicyStatusLabel(status));
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    private async Task DeleteAsync()
    {
        _busy = true;
        try
        {
            await Policies.DeleteAsync(Session.HouseholdId, Id);
            Toasts.Show("Policy deleted");
            Nav.NavigateTo("insurance");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    // ── Cash value ──────────────────────────────────────────────────────

    /// <summary>The select's value: "a:{id}" for an account, "m:{id}" for a manual asset, "" for none.</summary>
    private string LinkValue => _detail is { LinkedAccountId: { } a } ? "a:" + a
        : _detail is { LinkedManualAssetId: { } m } ? "m:" + m : "";

    private async Task LinkAsync(ChangeEventArgs e)
    {
        var value = e.Value?.ToString() ?? "";
        Guid? account = value.StartsWith("a:") ? Guid.Parse(value[2..]) : null;
        Guid? asset = value.StartsWith("m:") ? Guid.Parse(value[2..]) : null;
        try
        {
            await Policies.LinkCashValueAsync(Session.HouseholdId, Id, account, asset);
            await LoadAsync();
            Toasts.Show(value.Length == 0 ? "Cash value unlinked" : "Cash value linked");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    // ── Documents ───────────────────────────────────────────────────────

    private async Task OpenAsync(PolicyDocumentInfo d)
    {
        _docNote = null;
        try
        {
            var path = await Docs.OpenAsync(Session.HouseholdId, d.Id);
            if (path is null) _docNote = d.FileName + " is not on this device, and no cloud copy could be fetched.";
            else await Platform.OpenFileAsync(path, d.FileName);
        }
        catch (Exception ex) { _docNote = ex.Message; }
    }

    private async Task UploadAsync(PolicyDocumentInfo d)
    {
        var ok = await Docs.UploadAsync(Session.HouseholdId, d.Id);
        // False when no cloud drive is reachable (or the copy failed); nothing retries it by itself.
        _docNote = ok ? null : "No cloud copy was made: the cloud drive can't be reached right now. The document stays on this device.";
        await LoadAsync();
    }

    /// <summary>
    /// A document added here may have updated the policy's details too. A duplicate of a document
    /// already kept with another policy is reported with that policy's id, which is opened instead.
    /// </summary>
    private async Task DocumentAddedAsync(Guid policyId)
    {
        _adding = false;
        if (policyId != Id) { Nav.NavigateTo($"insurance/{policyId}"); return; }
        var before = _docs.Count;
        await LoadAsync();
        Toasts.Show(_docs.Count > before ? "Document added" : "This document is already saved with this policy.");
    }
}
