using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using TeldaRex.App.Services;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.Sync;

namespace TeldaRex.App.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private readonly Dictionary<string, RatePoint> _moreFx = new();
    private RatePoint? _usd, _eur, _gold24, _gold22;
    private string? _ratesOpen;                         // which menu is showing: "fx" or "gold"
    private TeldaRex.Contracts.GoldRatesDto? _gold;
    private RatePoint? _silver;
    private IReadOnlyList<PhonePage> _bar = PhoneBar.Slots(null);
    private DotNetObjectReference<MainLayout>? _selfRef;
    private bool _moreOpen;
    private int _unread;
    private bool _disposed;

    private static readonly (string Ccy, string Name)[] MoreCurrencies =
    {
        ("GBP", "British pound"), ("SGD", "Singapore dollar"),
        ("AUD", "Australian dollar"), ("CAD", "Canadian dollar"),
    };

    private async Task OpenRatesAsync(string which)
    {
        // Pressing the open menu's own button closes it; pressing the other button switches menus.
        _ratesOpen = _ratesOpen == which ? null : which;
        // The extra currencies are fetched only while some are missing, and only those with a
        // value are kept, so a currency that failed is tried again on the next opening.
        if (_ratesOpen == "fx" && _moreFx.Count < MoreCurrencies.Length)
        {
            // The four fetches run together; FxPointAsync returns an empty point instead of
            // throwing, so one failure cannot stop the others.
            foreach (var (ccy, pt) in await Task.WhenAll(MoreCurrencies.Select(async c => (c.Ccy, await FxPointAsync(c.Ccy))).ToList()))
                if (pt.Value.HasValue) _moreFx[ccy] = pt;
        }
        else if (_ratesOpen == "gold" && _silver?.Value is null)
            try { var s = await Metals.GetSilverRatesAsync(); if (s?.Latest is { } l) _silver = new(l.RatePerGram, Change(l.RatePerGram, s.Previous?.RatePerGram)); } catch { }
    }

    private IEnumerable<(string Key, string Name, decimal? Value, decimal? Prev)> GoldRows
    {
        get
        {
            var l = _gold?.Latest; var prev = _gold?.Previous;
            // 24K and 22K fall back to the top-bar points when the full gold result carries no
            // latest quote; the other purities have no such fallback and show a dash.
            yield return new("24", "24K · 999", l?.Rate24K ?? _gold24?.Value, prev?.Rate24K);
            yield return new("22", "22K · 916", l?.Rate22K ?? _gold22?.Value, prev?.Rate22K);
            yield return new("18", "18K · 750", l?.Rate18K, prev?.Rate18K);
            yield return new("14", "14K · 585", l?.Rate14K, prev?.Rate14K);
            yield return new("9", "9K · 375", l?.Rate9K, prev?.Rate9K);
        }
    }

    [Inject] private Toasts Toasts { get; set; } = default!;
    [Inject] private SbiForexDailyRefresh SbiForex { get; set; } = default!;
    [Inject] private ModelProvisioner Models { get; set; } = default!;
    [Inject] private IServiceScopeFactory Scopes { get; set; } = default!;
    [Inject] private PendingNavigation Pending { get; set; } = default!;
    [Inject] private ReminderScheduler Reminders { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private AssistantFlow Assistant { get; set; } = default!;
    [Inject] private AddFlow Add { get; set; } = default!;
    [Inject] private AppPreferences Prefs { get; set; } = default!;
    [Inject] private RefreshBus Refresh { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICloudSyncService Sync { get; set; } = default!;
    [Inject] private ICloudIdentityService Identity { get; set; } = default!;
    [Inject] private AuthState Auth { get; set; } = default!;
    [Inject] private IMetalRateClient Metals { get; set; } = default!;
    [Inject] private IPriceClient Prices { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // The price source the rates were last loaded from, so a change of source reloads them.
    private PriceApiEnvironment _priceEnv;
    // Bumped on every load, checked after each await: a /net switch mid-load must not let the old source write its rates back.
    private int _ratesGeneration;
    // Waits between retries while any rate is still missing.
    private static readonly TimeSpan[] RateRetryDelays =
    {
        TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(30),
    };

    protected override async Task OnInitializedAsync()
    {
        Sync.StatusChanged += OnSyncChanged;
        Sync.RemoteChangesApplied += OnRemoteChanges;
        Refresh.Changed += OnRefreshChanged;
        Prefs.Changed += OnPrefsChanged;
        Add.Changed += OnAddChanged;
        Assistant.Changed += OnAddChanged;
        Assistant.SetRoute(Nav.ToBaseRelativePath(Nav.Uri));
        Reminders.Changed += OnRemindersChanged;
        Pending.Changed += OnPendingChanged;
        Nav.LocationChanged += OnLocationChanged;
        Refresh.PricesRefreshed += OnPricesRefreshed;
        await RefreshUnreadAsync();
        ConsumePending();
        Models.StartIfNeeded();
        _priceEnv = Prefs.PriceApiEnvironment;
        _bar = Prefs.PhoneBar;
        _ = LoadRatesAsync(retry: true);
        SbiForex.RunIfDue();
    }

    /// <summary>The USD and EUR rates and gold together, keeping the last good value of each, and retried while any is missing.</summary>
    private async Task LoadRatesAsync(bool retry)
    {
        // Bumping the generation first makes any earlier load still in flight drop its results at
        // its next check, so only the newest load writes the rates.
        var generation = ++_ratesGeneration;
        var attempt = 0;
        while (true)
        {
            var usd = FxPointAsync("USD");
            var eur = FxPointAsync("EUR");
            var gold = GoldPointsAsync();
            await Task.WhenAll(usd, eur, gold);
            // The check runs after the await: a source switch or disposal during the fetch must
            // not let stale results reach the fields or re-render a disposed layout.
            if (generation != _ratesGeneration || _disposed) return;
            // A fresh value wins; a failed fetch keeps the last good point, and only when there
            // was none does the empty point stand in, so a flaky retry never blanks a rate already
            // shown.
            _usd = usd.Result.Value is not null ? usd.Result : _usd ?? usd.Result;
            _eur = eur.Result.Value is not null ? eur.Result : _eur ?? eur.Result;
            var (g24, g22) = gold.Result; _gold24 = g24.Value is not null ? g24 : _gold24 ?? g24; _gold22 = g22.Value is not null ? g22 : _gold22 ?? g22;
            await InvokeAsync(StateHasChanged);
            // Holdings are revalued only when a 24K rate came back, since there is nothing new to
            // mark them to otherwise.
            if (g24.Value is not null) await MarkMetalsAsync();
            var anyEmpty = new[] { _usd, _eur, _gold24, _gold22 }.Any(p => p?.Value is null);
            // With three delays this makes at most four fetches, spaced 4, 12 and 30 seconds
            // apart; a call with retry false fetches once.
            if (!anyEmpty || !retry || attempt >= RateRetryDelays.Length) return;
            await Task.Delay(RateRetryDelays[attempt]);
            // Checked again after the wait, because the delay is long enough for a newer load or
            // disposal to have started.
            if (generation != _ratesGeneration || _disposed) return;
            attempt++;
        }
    }

    private void OnPricesRefreshed() => _ = LoadRatesAsync(retry: true);

    /// <summary>Every valuation of a bullion holding, so a /net refresh that moved the rates also moves the holdings priced from them.</summary>
    private async Task MarkMetalsAsync()
    {
        // An empty household id means no household is loaded yet, so there are no holdings to
        // revalue.
        if (Session.HouseholdId == Guid.Empty) return;
        try
        {
            await using var scope = Scopes.CreateAsyncScope();
            if (await scope.ServiceProvider.GetRequiredService<TeldaRex.Application.Metals.IMetalService>()
                    .RefreshValuationsAsync(Session.HouseholdId))
                await InvokeAsync(Refresh.ReloadAsync);
        }
        catch { }
    }

    /// <summary>Latest two observed FX quotes for a pair (the source's feed carries no Chg).</summary>
    private async Task<RatePoint> FxPointAsync(string ccy)
    {
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Eight days back leaves room for weekends and holidays with no quote. Rows without a
            // date are dropped and the rest sorted, so the last row is the newest.
            var s = (await Prices.GetFxSeriesAsync(ccy, "INR", today.AddDays(-8), today)).Where(r => r.Date is not null).OrderBy(r => r.Date).ToList();
            if (s.Count == 0) return new(null, null);
            var latest = s[^1].Rate;
            // With a single quote there is no earlier one, and the change stays unknown.
            var prev = s.Count > 1 ? s[^2].Rate : (decimal?)null;
            return new(latest, Change(latest, prev));
        }
        catch { return new(null, null); }
    }

    private async Task<(RatePoint g24, RatePoint g22)> GoldPointsAsync()
    {
        try
        {
            var g = await Metals.GetGoldRatesAsync();
            // A result with no latest quote is not stored, so the gold menu keeps the last full
            // result it had.
            if (g?.Latest is null) return (new(null, null), new(null, null));
            _gold = g;
            return (new(g.Latest.Rate24K, Change(g.Latest.Rate24K, g.Previous?.Rate24K)),
                    new(g.Latest.Rate22K, Change(g.Latest.Rate22K, g.Previous?.Rate22K)));
        }
        catch { return (new(null, null), new(null, null)); }
    }

    /// <summary>Day-over-day change as a fraction, or null when there is no previous quote (no number is invented).</summary>
    private static decimal? Change(decimal? latest, decimal? prev)
        => latest is not null && prev is > 0 ? (latest.Value - prev.Value) / prev.Value : null;

    /// <summary>The change as a small coloured mark, with nothing shown when the change is too small to matter or unknown.</summary>
    private RenderFragment ChangeMark(RatePoint? p)
        => __b =>
        {
            var c = p?.Change;
            // Changes under 0.0005, that is 0.05%, are hidden: 0.0004 would round to a meaningless
            // 0.0%, while 0.0123 shows as ▲ 1.2%.
            if (c is null || Math.Abs(c.Value) < 0.0005m) return;
            __b.OpenElement(0, "span");
            __b.AddAttribute(1, "class", "ratechip__ch " + (c.Value >= 0 ? "up" : "down"));
            __b.AddContent(2, c.Value >= 0 ? "▲" : "▼");
            __b.AddContent(3, " ");
            __b.AddContent(4, (Math.Abs(c.Value) * 100).ToString("0.0"));
            __b.AddContent(5, "%");
            __b.CloseElement();
        };

    /// <summary>One row of the currency menu: the code, its name beside it (a code alone told nobody which currency), the rate, and the change.</summary>
    private RenderFragment RateRow(string name, string iso, RatePoint? p, bool paise)
        => __b =>
        {
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "markets__row");
            __b.AddAttribute(2, "data-currency", iso);
            __b.OpenElement(3, "span"); __b.AddAttribute(4, "class", "markets__name"); __b.OpenElement(5, "b"); __b.AddContent(6, iso); __b.CloseElement(); __b.AddContent(7, " " + name); __b.CloseElement();
            __b.AddMarkupContent(8, "\n            ");
            __b.OpenElement(9, "span"); __b.AddAttribute(10, "class", "num markets__val"); __b.AddContent(11, p?.Value is null ? "—" : (paise ? Money.Inr2(p.Value.Value) : Money.Inr0(p.Value.Value))); __b.CloseElement();
            // The empty span fills the grid's third column, the per-10 g column in gold rows, so
            // the change mark lines up with the gold menu.
            __b.AddMarkupContent(12, "\n            <span></span>\n            ");
            __b.AddContent(13, ChangeMark(p));
            __b.CloseElement();
        };

    /// <summary>One chip: a label, the rate, and the day-over-day change.</summary>
    private RenderFragment RateChip(string label, bool paise, RatePoint? p)
        => __b =>
        {
            __b.OpenElement(0, "span");
            __b.AddAttribute(1, "class", "ratechip");
            __b.OpenElement(2, "span"); __b.AddAttribute(3, "class", "ratechip__k"); __b.AddContent(4, label); __b.CloseElement();
            __b.AddMarkupContent(5, "\n            ");
            __b.OpenElement(6, "span"); __b.AddAttribute(7, "class", "ratechip__v num");
            __b.AddContent(8, p?.Value is null ? "—" : (paise ? Money.Inr2(p.Value.Value) : Money.Inr0(p.Value.Value)));
            __b.CloseElement();
            // Same threshold and format as ChangeMark, so a chip and a menu row show the same
            // change alike.
            if (p?.Change is { } c && Math.Abs(c) >= 0.0005m)
            {
                __b.OpenElement(9, "span");
                __b.AddAttribute(10, "class", "ratechip__ch " + (c >= 0 ? "up" : "down"));
                __b.AddContent(11, c >= 0 ? "▲" : "▼");
                __b.AddContent(12, " ");
                __b.AddContent(13, (Math.Abs(c) * 100).ToString("0.0"));
                __b.AddContent(14, "%");
                __b.CloseElement();
            }
            __b.CloseElement();
        };
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The theme is applied before the other scripts start, which all need a rendered page
            // and so can run only after the first render.
            await JS.InvokeVoidAsync("teldaRex.initTheme");   // adopt the saved theme
            // The reference lets the scripts call back into the JSInvokable methods; it is
            // released in Dispose.
            _selfRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("teldaRex.initPullToRefresh", _selfRef);
            await JS.InvokeVoidAsync("teldaRex.initShortcuts", _selfRef);
            await ShowPhoneBarTipAsync();
        }
    }

    [JSInvokable]
    public void OnAddShortcut()
    {
        // The shortcut toggles, so pressing it a second time closes the drawer.
        if (Add.IsOpen) Add.Close(); else Add.Open();
        StateHasChanged();
    }

    [JSInvokable]
    public void OnAssistantShortcut()
    {
        Assistant.Toggle();
        StateHasChanged();
    }

    // Asking lives under More on a phone's bar, so the sheet needs its own way in.
    private void OpenAssistantFromSheet()
    {
        // The sheet closes and the Add drawer shuts so the assistant panel is not drawn beneath
        // either.
        _moreOpen = false;
        Add.Close();
        Assistant.Open();
    }

    // The gold menu's Refresh prices button.
    private Task RefreshPricesAsync() => Refresh.RequestAsync();

    /// <summary>The More sheet's own refresh: it would otherwise sit over the result it triggered.</summary>
    private async Task RefreshFromSheetAsync()
    {
        _moreOpen = false;
        await Refresh.RequestAsync();
    }

    // Invoked from teldaRex.initPullToRefresh when the user pulls the page down at the top (mobile).
    [JSInvokable]
    public Task OnPullRefresh() => Refresh.RequestAsync();

    private void OnRefreshChanged() => InvokeAsync(StateHasChanged);

    private void OnPrefsChanged()
    {
        // A change of price source reloads the rates.
        if (Prefs.PriceApiEnvironment != _priceEnv)
        {
            _priceEnv = Prefs.PriceApiEnvironment;
            // Clearing the points first stops the last-good fallback in LoadRatesAsync from
            // keeping numbers from the old source.
            _usd = _eur = _gold24 = _gold22 = null;   // the source changed; drop the old numbers and load the new ones
            _ = LoadRatesAsync(retry: true);
        }
        // The phone bar is re-read on every preference change, not only on a source switch.
        _bar = Prefs.PhoneBar;
        InvokeAsync(StateHasChanged);
    }

    private string CurrentPath => Nav.ToBaseRelativePath(Nav.Uri);

    /// <summary>Once, on the first phone screen: the shortcut that replaces the old four-tab bar.</summary>
    private async Task ShowPhoneBarTipAsync()
    {
        // The tip shows once; marking it shown before the toast means it will not come back even
        // if the toast is dismissed.
        if (Prefs.PhoneBarTipShown || E2eHarness.IsActive) return;
        if (!await JS.InvokeAsync<bool>("teldaRex.isPhone")) return;
        Prefs.PhoneBarTipShown = true;
        Toasts.Show("Swipe up on the bottom bar for every other page.");
    }

    private void ToggleMore() { _moreOpen = !_moreOpen; if (_moreOpen) Add.Close(); }
    private void CloseMore() => _moreOpen = false;

    // A phone's Add is the centre tab, and pressing it again is how you let go.
    private void ToggleAdd()
    {
        if (Add.IsOpen) { Add.Close(); return; }
        _moreOpen = false;
        Add.Open();
    }

    /// <summary>The desktop rail's Wealth entry spans Wealth, Accounts and Investments: all three are the one destination.</summary>
    private bool OnWealth
    {
        get
        {
            // Query and fragment are stripped and only the first path segment is compared, so
            // "accounts/5?x=1" still counts as Wealth.
            var first = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').Split('/')[0];
            return first is "wealth" or "accounts" or "investments";
        }
    }

    /// <summary>Whether the assistant's own page is showing, where the side panel is not drawn.</summary>
    private bool OnAssistantPage => Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/') == "assistant";

    /// <summary>The side panel shows when the assistant is open, except on the assistant's own page.</summary>
    private bool ShowAssistantPanel => Assistant.IsOpen && !OnAssistantPage;

    private void OnAddChanged() => InvokeAsync(StateHasChanged);

    private void OnSyncChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Remote changes can be raised off the render thread, so the work is marshalled onto it with
    /// InvokeAsync.
    /// </summary>
    private void OnRemoteChanges() => InvokeAsync(async () =>
    {
        // The event may arrive after disposal, once the JS runtime is no longer usable.
        if (_disposed) return;
        try
        {
            // With a drawer or dialog open the reload waits for the user.
            if (Add.IsOpen || await JS.InvokeAsync<bool>("teldaRex.hasOpenDialog"))
                Toasts.Show("Changes from your other device arrived.", undo: () => JS.InvokeVoidAsync("teldaRex.reload").AsTask(), label: "Show them");
            else
            {
                Toasts.Show("Updated with changes from your other device.");
                await JS.InvokeVoidAsync("teldaRex.reload");   // let every page re-read it
            }
        }
        catch (JSDisconnectedException) { }
    });

    private void OnRemindersChanged() => InvokeAsync(async () =>
    {
        await RefreshUnreadAsync();
        StateHasChanged();
    });

    private void OnPendingChanged() => InvokeAsync(ConsumePending);

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(async () =>
    {
        Assistant.SetRoute(Nav.ToBaseRelativePath(e.Location));
        await RefreshUnreadAsync();
        StateHasChanged();
    });

    private async Task RefreshUnreadAsync()
    {
        // With no household the count is zero, not left over from an earlier household.
        if (Session.HouseholdId == Guid.Empty) { _unread = 0; return; }
        try { using var scope = Scopes.CreateScope(); _unread = await scope.ServiceProvider.GetRequiredService<INotificationService>().UnreadCountAsync(Session.HouseholdId); }
        catch { }
    }

    private void ConsumePending()
    {
        // Take hands over the pending destination, so a repeated Changed event does not navigate
        // twice.
        var p = Pending.Take();
        if (p is not null) Nav.NavigateTo(p);
    }

    public void Dispose()
    {
        // Set first so that loads and handlers already in flight see it at their next check and
        // stop.
        _disposed = true;
        Refresh.PricesRefreshed -= OnPricesRefreshed;
        Reminders.Changed -= OnRemindersChanged;
        Pending.Changed -= OnPendingChanged;
        Nav.LocationChanged -= OnLocationChanged;
        Sync.StatusChanged -= OnSyncChanged;
        Sync.RemoteChangesApplied -= OnRemoteChanges;
        Refresh.Changed -= OnRefreshChanged;
        Prefs.Changed -= OnPrefsChanged;
        Add.Changed -= OnAddChanged;
        Assistant.Changed -= OnAddChanged;
        _selfRef?.Dispose();
    }

    private string SyncText => Sync.Status.Phase switch
    {
        SyncPhase.Syncing => "Syncing to cloud drive…",
        SyncPhase.Synced => Sync.Status.LastSyncedUtc is { } t ? "Synced to cloud drive · " + Ago(t) : "Synced to cloud drive",
        SyncPhase.Offline => "Offline — local only",
        SyncPhase.Error => "Sync issue",
        _ => "Not synced yet",
    };

    private string SyncShort => Sync.Status.Phase switch
    {
        SyncPhase.Syncing => "Syncing…",
        SyncPhase.Synced => Sync.Status.LastSyncedUtc is { } t ? "Synced " + Ago(t) : "Synced",
        SyncPhase.Offline => "Local only",
        SyncPhase.Error => "Sync issue",
        _ => "Not synced yet",
    };

    private string SyncClass => Sync.Status.Phase switch
    {
        SyncPhase.Synced => "ok",
        SyncPhase.Syncing => "busy",
        SyncPhase.Error => "err",
        _ => "off",
    };

    /// <summary>
    /// Under a minute reads "just now", under an hour whole minutes (e.g. 90 s gives "1 min ago"),
    /// under a day whole hours, and after that the local date.
    /// </summary>
    private static string Ago(DateTimeOffset t)
    {
        var age = DateTimeOffset.UtcNow - t;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromHours(24)) return $"{(int)age.TotalHours} h ago";
        return t.LocalDateTime.ToString("dd MMM");
    }

    /// <summary>
    /// Value is rupees for one unit or one gram; Change is a fraction, not a percentage (0.012
    /// means 1.2%), and null when unknown.
    /// </summary>
    private sealed record RatePoint(decimal? Value, decimal? Change);
}
