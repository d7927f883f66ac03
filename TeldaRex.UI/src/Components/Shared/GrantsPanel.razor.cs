using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.StockPlans;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The RSU grants and their vesting schedules, for the stock-plan accounts. Each vest is a
/// reminder; executing it records the cost and how the vest settled, and the shares become the
/// account's next numbered lot.
/// </summary>
public partial class GrantsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Show the panel all the same, with its add button, when the account has no grant yet.
    /// </summary>
    [Parameter]
    public bool ShowEmpty { get; set; }

    /// <summary>
    /// A grant or a vest changed; the page reloads its balances.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>Tells the page which grants were loaded.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<GrantView>> OnLoaded { get; set; }

    /// <summary>
    /// A vest to open for execution; set from a deep link by the owning page.
    /// </summary>
    [Parameter]
    public Guid? OpenVestId { get; set; }

    [Inject] private PersonView View { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private TeldaRex.Application.Pricing.IPriceClient Prices { get; set; } = default!;
    [Inject] private IAccountService AccountsSvc { get; set; } = default!;
    [Inject] private IStockGrantService Grants { get; set; } = default!;

    private IReadOnlyList<GrantView> _grants = Array.Empty<GrantView>();
    private IReadOnlyList<AccountSummary> _rsuAccounts = Array.Empty<AccountSummary>();
    private Dictionary<string, decimal?> _quotes = new(StringComparer.OrdinalIgnoreCase);

    // Grants whose schedule is open; the rest show a one-line summary.
    private readonly HashSet<Guid> _expanded = new();

    /// <summary>The grant being edited (a null grant when new), or null while the editor is shut.</summary>
    private (GrantView? grant, bool isNew)? _editing;

    /// <summary>The vest being executed, and the three figures about to be committed.</summary>
    private (GrantView grant, VestView vest)? _recording;
    private decimal _cost, _vested, _sold;
    private decimal? _salePrice;

    private Guid? _openedFor;

    // The last deep-link vest a parameter set reloaded for, so a missing vest reloads only once.
    private Guid? _reloadedFor;

    private bool _busy;
    private string? _error;

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    // The person the page is viewing for can change; the grants follow.
    protected override Task OnInitializedAsync()
    {
        View.Changed += OnPersonChanged;
        return ReloadAsync();
    }

    /// <summary>
    /// The event may fire off the renderer's context; InvokeAsync puts the reload and redraw back
    /// on it, and the discard lets the handler stay void.
    /// </summary>
    private void OnPersonChanged() => _ = InvokeAsync(async () =>
    {
        await ReloadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Unhooks from the longer-lived PersonView so it stops holding and calling a disposed panel.
    /// </summary>
    public void Dispose() => View.Changed -= OnPersonChanged;

    // The page passes this after the panel has rendered once, so the first load has already
    // happened by the time it matters: a deep link landing on a page that is already open, or
    // arriving late.
    protected override async Task OnParametersSetAsync()
    {
        // Runs only once grants are loaded, so the first render's load is never doubled; a link
        // already handled, or already reloaded for, is skipped by comparing against _openedFor
        // and _reloadedFor.
        if (OpenVestId is { } target && target != _openedFor && target != _reloadedFor
            && _grants.Count > 0)
        {
            _reloadedFor = target;
            await ReloadAsync();
        }
    }

    public async Task ReloadAsync()
    {
        _grants = await Grants.ListAsync(Session.HouseholdId, Today);

        // A page viewing one member shows only the grants on that member's accounts.
        if (View.For(Session.HouseholdId) is { } who)
        {
            var accounts = await AccountsSvc.ListAsync(Session.HouseholdId);
            var theirs = accounts.Where(a => a.MemberId == who).Select(a => a.Id).ToHashSet();
            _grants = _grants.Where(g => theirs.Contains(g.AccountId)).ToList();
        }

        // A grant with something to record is open; the rest stay shut until asked.
        foreach (var g in _grants.Where(g => g.DueCount > 0))
        {
            // Only adds, never removes, so a grant the person opened stays open across reloads
            // even once nothing is due.
            _expanded.Add(g.Id);
        }

        // A vest to open from the deep link: expand its grant and, if it is due, open the
        // execution. Only once per link; a reload must not reopen a modal the person closed.
        if (OpenVestId is { } target && target != _openedFor)
        {
            var hit = _grants.SelectMany(g => g.Vests.Select(v => (g, v)))
                             .FirstOrDefault(x => x.v.Id == target);
            // A tuple default has a null grant, so this tells a miss apart; an id not in the list
            // is tried again on the next reload.
            if (hit.g is not null)
            {
                // Marked before opening so later reloads and parameter sets cannot reopen a modal
                // the person closed.
                _openedFor = target;
                _expanded.Add(hit.g.Id);
                if (hit.v.IsDue) OpenRecord(hit.g, hit.v);
            }
        }

        StateHasChanged();
        await OnLoaded.InvokeAsync(_grants);
        // Fire-and-forget: the panel renders and reports its grants without waiting on prices, and
        // LoadQuotesAsync swallows its own failures so nothing escapes unobserved.
        _ = LoadQuotesAsync(_grants.Select(g => g.Symbol).Distinct().ToArray());
    }

    /// <summary>
    /// The latest price for each grant's company, so the panel can say what unvested shares are
    /// worth today. A failure costs the figures rather than the panel.
    /// </summary>
    private async Task LoadQuotesAsync(string[] symbols)
    {
        if (symbols.Length == 0) return;
        try
        {
            var quotes = await Prices.GetEquitiesAsync(symbols);
            // A price of zero or below is stored as null, so the panel shows "not in net worth"
            // rather than a zero value; a duplicate symbol in the reply would throw inside the try
            // and leave the previous quotes in place.
            _quotes = quotes.ToDictionary(q => q.Symbol,
                q => q.Price > 0 ? (decimal?)q.Price : null, StringComparer.OrdinalIgnoreCase);
            // The quote arrives outside the render cycle, so the redraw is marshalled back through
            // InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // No figure beats a broken page; the grant is still right, just unquantified.
        }
    }

    /// <summary>
    /// Keeps at most the first two characters for the tile; shorter symbols pass through as they
    /// are.
    /// </summary>
    private static string Mark(string symbol) =>
        symbol.Length <= 2 ? symbol : symbol[..2];

    private static string StateLabel(string state) => state switch
    {
        "vested" => "Vested",
        "forfeited" => "Forfeited",
        "due" => "Due",
        _ => "Scheduled",
    };

    private void Toggle(Guid id)
    {
        // Remove returns false when the grant was shut, so one call either closes or opens it.
        if (!_expanded.Remove(id)) _expanded.Add(id);
    }

    // ---- modals -------------------------------------------------------------

    private async Task LoadAccountsAsync() =>
        _rsuAccounts = (await AccountsSvc.ListAsync(Session.HouseholdId))
            .Where(a => a.Type == TeldaRex.Domain.Enums.AccountType.RsuAccount).ToList();

    private async Task OpenNew()
    {
        await LoadAccountsAsync();
        _error = null;
        _editing = (null, isNew: true);
    }

    private async Task OpenEdit(GrantView g)
    {
        await LoadAccountsAsync();
        _error = null;
        _editing = (g, isNew: false);
    }

    /// <summary>
    /// The figures the execution commits: what the lot cost and how the vest settled. They
    /// start from the schedule, which is right for a vest that settles as scheduled.
    /// </summary>
    private void OpenRecord(GrantView g, VestView v)
    {
        _error = null;
        // Today's price is the vest date's price only on the day itself; any other day starts
        // at zero for the person to fill in.
        _cost = v.Date == Today
            ? _quotes.GetValueOrDefault(g.Symbol) ?? 0m
            : 0m;
        // Dividing by this one drops trailing zeros, so the input shows 10 rather than 10.0000.
        _vested = v.Units / 1.0000000000000000000000000000m;
        // Nothing sold and no sale price: a vest settled entirely in shares until the person says
        // otherwise.
        _sold = 0;
        _salePrice = null;
        _recording = (g, v);
    }

    private void Close()
    {
        _editing = null;
        _recording = null;
        _error = null;
    }

    /// <summary>
    /// Everything here moves money the lists are showing, so a success reloads the page behind
    /// it too; a failure stays in the modal, which still has the inputs to fix.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool holdingsMoved)
    {
        _busy = true;
        _error = null;
        try
        {
            // Only argument and invalid-operation failures are shown in the modal; any other
            // exception propagates and the modal stays as it was.
            await action();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _error = ex.Message;
            return;
        }
        finally
        {
            _busy = false;
        }

        // Closing first clears _error, so the reload's render shows no stale message.
        Close();
        await ReloadAsync();
        // Grant deletion and forfeiture pass false, since they move no holding the page totals.
        if (holdingsMoved) await OnChanged.InvokeAsync();
    }

    private Task SaveAsync(GrantDraft draft) => RunAsync(async () =>
    {
        // The saved grant's id is expanded so its new schedule shows after the reload.
        _expanded.Add(await Grants.SaveAsync(Session.HouseholdId, draft));
    }, true);

    private Task DeleteAsync() =>
        _editing is not { grant: { } g } ? Task.CompletedTask
        : RunAsync(() => Grants.DeleteAsync(Session.HouseholdId, g.Id), false); // Removes no holding.

    private Task ForfeitAsync() =>
        _editing is not { grant: { } g } ? Task.CompletedTask
        : RunAsync(() => Grants.CancelAsync(Session.HouseholdId, g.Id), false); // Already-vested lots stay.

    private Task RecordAsync() =>
        _recording is not { grant: var g, vest: var v } ? Task.CompletedTask
        : RunAsync(() => Grants.RecordVestAsync(Session.HouseholdId, v.Id,
            new VestExecution(_cost, _vested, _sold,
                _salePrice is > 0 ? _salePrice : null)), true);

    private Task UndoAsync(VestView v) =>
        RunAsync(() => Grants.UndoVestAsync(Session.HouseholdId, v.Id), true);
}
