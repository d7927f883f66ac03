/*
 * Renders a wealth page under three routes, with an overview panel plus tabs that host the
 * Accounts and Investments components. The tab comes from the address on first load and on each
 * later navigation that lands on one of those paths: a vest id first, then ?tab, then the path.
 * Clicks on either copy of the tab strip also set it. Choosing Overview registers
 * LoadOverviewAsync with the refresh bus and runs it; that load reads accounts, net worth and the
 * portfolio, plus holdings and allocation for a single member, and fills the fields the render
 * reads. Handlers for navigation and person changes run through InvokeAsync and stop once Dispose
 * has set the disposed flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// One page for where the money is: banking, credit, investments, plans and the
/// rest. It replaces the two pages that used to be called Accounts and
/// Investments.
///
/// The old names still work: /accounts and /investments both land here on the
/// tab they used to be.
///
/// The figures on the overview are net worth, what you own, what you owe, and
/// what sits in the market.
/// </summary>
[Route("/wealth")]
[Route("/accounts")]
[Route("/investments")]
public class Wealth : ComponentBase, IDisposable
{
    // One place names each tab, so the strip and the phone bar cannot drift apart.
    private static readonly (Tab Tab, string Label)[] Tabs =
    {
        (Tab.Overview, "Overview"),
        (Tab.Accounts, "Accounts"),
        (Tab.Holdings, "Holdings"),
        (Tab.Plans, "Stock plans"),
    };

    /// <summary>
    /// The selected tab. Every render branch, the subtitle and the strip's on state read it, and
    /// only ShowAsync writes it.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// Starts empty so the donut has a list before the first load. LoadOverviewAsync replaces the
    /// whole list each time rather than editing it.
    /// </summary>
    private List<DonutChart.Slice> _slices = new();
    /// <summary>
    /// Null until the first overview load finishes, and the render shows four skeleton cards while
    /// it is.
    /// </summary>
    private WealthOverview? _overview;
    /// <summary>
    /// Kept only for its XIRR, which MarketNote reads; the market figure itself comes from
    /// _marketValue.
    /// </summary>
    private PortfolioSummary? _market;
    /// <summary>
    /// The portfolio value for the household, or the sum of the chosen member's holdings, as set in
    /// LoadOverviewAsync.
    /// </summary>
    private decimal _marketValue;
    /// <summary>
    /// Count of the accounts the overview was built from, after narrowing to a member.
    /// </summary>
    private int _accountCount;
    /// <summary>
    /// Set first in Dispose and checked by the queued handlers, so work already posted through
    /// InvokeAsync does nothing once the page has gone.
    /// </summary>
    private bool _disposed;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private RefreshBus Refresh { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private PersonView View { get; set; } = default!;
    [Inject] private EquityQueryService Equity { get; set; } = default!;
    [Inject] private AssetAllocationService Allocation { get; set; } = default!;
    [Inject] private PortfolioAnalyticsService Portfolio { get; set; } = default!;
    [Inject] private NetWorthService NetWorth { get; set; } = default!;
    [Inject] private IAccountService AccountsSvc { get; set; } = default!;

    /// <summary>
    /// The order in Tabs, not in this enum, sets the order of the buttons. Values are also parsed
    /// from ?tab by name, ignoring case.
    /// </summary>
    private enum Tab
    {
        Overview,
        Accounts,
        Holdings,
        Plans,
    }

    /// <summary>
    /// The phone strip is hidden by default and shown up to 1200px wide. The panel rule is what
    /// makes the hidden attribute on the overview section take effect.
    /// </summary>
    private const string Styles = """
<style>
    .wl-tabs-phone { display:none; }
    @media (min-width:761px) and (max-width:1200px) { .wl-tabs-phone { display:block; } } /* a tablet, as a phone */
    @media (max-width:760px) {
        .wl-tabs-phone { display:block; }
        .wl .page-head { margin-bottom:8px; }
        .wl-tabs-phone .wl-tabs { margin:0 0 12px; }
    }
    .wl-tabs { display:flex; gap:24px; margin:-6px 0 16px; border-bottom:1px solid var(--divider); overflow-x:auto; scrollbar-width:none; }
    .wl-tab { border:0; background:none; padding:8px 1px 10px; font:inherit; font-size:var(--step-sm); font-weight:600; color:var(--text-muted);
        cursor:pointer; white-space:nowrap; border-bottom:2px solid transparent; margin-bottom:-1px; transition:color var(--transition); }
    .wl-tab:hover { color:var(--text-strong); }
    .wl-tab--on { color:var(--text-strong); font-weight:800; border-bottom-color:var(--brand-500); }
    .wl-panel[hidden] { display:none; }
    .wl-stats { display:grid; grid-template-columns:repeat(4, minmax(0, 1fr)); gap:16px; margin-bottom:16px; }
    .wl-stat { display:flex; flex-direction:column; gap:6px; min-width:0; }
    .wl-stat__figure { font-family:var(--font-display); font-size:1.75rem; line-height:1.15; color:var(--text-strong); }
    .wl-stat--net .wl-stat__figure { color:var(--on-brand); }
    .wl-stat__sub { margin:0; font-size:var(--step-xs); color:var(--text-muted); }
    .wl-stat--net .wl-stat__sub { color:var(--brand-200); }
    .wl-skeleton { height:74px; }
    .wl-grid { display:grid; grid-template-columns:minmax(0, 1.2fr) minmax(0, 1fr); gap:16px; align-items:start; }
    .wl-where { display:flex; flex-direction:column; gap:2px; }
    .wl-where > .section-label { margin-bottom:8px; }
    .wl-row { display:flex; align-items:center; gap:12px; width:100%; min-height:52px; padding:8px; text-align:left; cursor:pointer;
        border:0; border-radius:var(--radius-sm); background:none; color:var(--text-muted); font:inherit; }
    .wl-row:hover { background:var(--brand-050); }
    .wl-row__icon { display:inline-grid; place-items:center; width:34px; height:34px; flex-shrink:0; border-radius:10px; background:var(--brand-100); color:var(--brand-500); }
    .wl-row__text { display:flex; flex-direction:column; flex:0 1 12rem; min-width:0; }
    .wl-row__share { flex:1; height:6px; border-radius:99px; background:var(--surface-2); overflow:hidden; }
    .wl-row__share i { display:block; height:100%; min-width:2px; border-radius:99px; background:var(--brand-500); }
    .wl-row__share i.wl-row__share--owe { background:var(--red-600); }
    .wl-row__pct { width:3rem; text-align:right; font-size:var(--step-xs); color:var(--text-muted); }
    .wl-row__name { font-weight:700; color:var(--text-strong); font-size:var(--step-sm); }
    .wl-row__sub { font-size:var(--step-xs); color:var(--text-muted); }
    .wl-row__value { font-weight:700; color:var(--text-strong); white-space:nowrap; }
    .wl-none { color:var(--text-muted); font-size:var(--step-sm); margin:0 0 10px; }
    .wl-none__add { align-self:flex-start; }
    @media (max-width:1100px) {
        .wl-stats { grid-template-columns:repeat(2, minmax(0, 1fr)); }
        .wl-grid { grid-template-columns:minmax(0, 1fr); }
    }
    @media (max-width:760px) {
        .wl-stat--net { grid-column:1 / -1; }
        .wl-stat__figure { font-size:1.3rem; }
        .wl-stat--net .wl-stat__figure { font-size:1.9rem; }
        .wl-stats { gap:10px; }
        .wl-tab { min-height:40px; }
    }
</style>
""";

    /// <summary>
    /// Builds the page in one pass: the header, the tab strip twice, the person switch, the
    /// overview panel, then at most one panel for the other tabs, with the style block last.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wl");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head__text");
        builder.AddMarkupContent(6, "<h1 class=\"page-title\">Wealth</h1>");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "page-sub");
        builder.AddContent(9, Subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The strip goes up into the top bar, and again under the title on a phone.
        builder.OpenComponent<SectionContent>(10);
        builder.AddComponentParameter(11, "SectionName", "topbar-tabs");
        builder.AddComponentParameter(12, "ChildContent", TabBar);
        builder.CloseComponent();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "wl-tabs-phone");
        // The same fragment renders here, so a click on either copy calls the same OpenAsync and
        // both copies mark the same tab. CSS decides which one is visible.
        builder.AddContent(15, TabBar);
        builder.CloseElement();

        builder.OpenComponent<PersonSwitch>(16);
        builder.AddComponentParameter(17, "Note", new Func<string, string>(who =>
            "Showing " + who + "'s accounts. Property and other assets are the household's, so they are not here."));
        builder.CloseComponent();

        // The overview stays rendered while hidden, so coming back to it is instant.
        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "wl-panel wl-overview");
        // Blazor writes the hidden attribute only when this is true, so on Overview the attribute
        // is absent and the panel shows.
        builder.AddAttribute(20, "hidden", _tab != Tab.Overview);
        if (_overview is null)
            RenderSkeleton(builder);
        else
            RenderOverview(builder, _overview);
        builder.CloseElement();

        // These panels exist only while their tab is selected, so leaving the tab removes the
        // child component and returning creates it again.
        if (_tab == Tab.Accounts)
        {
            builder.OpenElement(21, "section");
            builder.AddAttribute(22, "class", "wl-panel wl-accounts");
            builder.OpenComponent<Accounts>(23);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_tab is Tab.Holdings or Tab.Plans)
        {
            builder.OpenElement(24, "section");
            builder.AddAttribute(25, "class", "wl-panel wl-market");
            builder.OpenComponent<Investments>(26);
            // Moving between Holdings and Plans keeps the same Investments component in this
            // branch and only changes its Part.
            builder.AddComponentParameter(27, "Part",
                _tab == Tab.Plans ? Investments.MarketPart.StockPlans : Investments.MarketPart.Holdings);
            // VestId is read from the current address on every render, so it follows the query
            // string without a field.
            builder.AddComponentParameter(28, "VestId", VestId);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block sits after the page div closes, as a sibling rather than inside it.
        builder.AddMarkupContent(29, Styles);
    }

    /// <summary>
    /// Four placeholder cards in the same grid as the real figures. The loop reuses one sequence
    /// number, which repeated content allows.
    /// </summary>
    private static void RenderSkeleton(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "wl-stats");
        for (var i = 0; i < 4; i++)
            builder.AddMarkupContent(42, "<div class=\"card wl-stat\"><div class=\"skeleton wl-skeleton\"></div></div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the four stat cards, the group list and the donut. Group bars are measured against
    /// Own, and the donut centre repeats net worth.
    /// </summary>
    private void RenderOverview(RenderTreeBuilder builder, WealthOverview overview)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "wl-stats");

        RenderStat(builder, "card card--dark wl-stat wl-stat--net", "Net worth",
            "wl-stat__figure", Money.Inr0(overview.NetWorth), "what you own, less what you owe");
        RenderStat(builder, "card wl-stat wl-stat--own", "You own",
            "wl-stat__figure", Money.Compact(overview.Own), $"{_accountCount} accounts and assets");
        RenderStat(builder, "card wl-stat wl-stat--owe", "You owe",
            "wl-stat__figure " + (overview.Owe > 0 ? "loss" : ""), Money.Compact(overview.Owe), "cards, loans and anything overdrawn");
        RenderStat(builder, "card wl-stat wl-stat--market", "Market holdings",
            "wl-stat__figure", Money.Compact(_marketValue), MarketNote);

        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "wl-grid");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "card wl-where");
        builder.AddMarkupContent(56, "<div class=\"section-label\">Where it sits</div>");
        // With no groups, a prompt and a button to the Accounts tab show, and the loop below adds
        // nothing.
        if (overview.Groups.Count == 0)
        {
            builder.AddMarkupContent(57, "<p class=\"wl-none\">Nothing here yet. Add an account to get started.</p>");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "btn btn--accent wl-none__add");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(Tab.Accounts)));
            builder.AddContent(62, "Go to accounts");
            builder.CloseElement();
        }
        foreach (var group in overview.Groups)
            RenderGroup(builder, group, overview.Own);
        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "card wl-alloc");
        builder.AddMarkupContent(65, "<div class=\"section-label\">Asset allocation</div>");
        builder.OpenComponent<DonutChart>(66);
        // The same list object is passed until the next load replaces it with a new one.
        builder.AddComponentParameter(67, "Slices", (IReadOnlyList<DonutChart.Slice>)_slices);
        builder.AddComponentParameter(68, "CenterValue", Money.Compact(overview.NetWorth));
        builder.AddComponentParameter(69, "CenterLabel", "NET WORTH");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shared by all four cards. Every call reuses the same sequence numbers, since each card is a
    /// separate element.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, string cardClass, string label,
        string figureClass, string figure, string sub)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", cardClass);
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "section-label");
        builder.AddContent(74, label);
        builder.CloseElement();
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", figureClass);
        builder.AddContent(77, figure);
        builder.CloseElement();
        builder.OpenElement(78, "p");
        builder.AddAttribute(79, "class", "wl-stat__sub");
        builder.AddContent(80, sub);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One clickable row per group: icon, name and count, a bar and percentage of Own, the value,
    /// and a chevron. Clicking opens the tab that TabOf picks for the kind.
    /// </summary>
    private void RenderGroup(RenderTreeBuilder builder, WealthGroup group, decimal own)
    {
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        builder.AddAttribute(92, "class", "wl-row");
        builder.AddAttribute(93, "data-group", group.Kind);
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(TabOf(group.Kind))));

        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "class", "wl-row__icon");
        builder.OpenComponent<Icon>(97);
        builder.AddComponentParameter(98, "Name", IconOf(group.Kind));
        builder.AddComponentParameter(99, "Size", 16d);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "wl-row__text");
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "wl-row__name");
        builder.AddContent(104, NameOf(group.Kind));
        builder.CloseElement();
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "wl-row__sub");
        builder.AddContent(107, CountText(group));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "wl-row__share");
        // The tooltip and the visible percentage come from the same ShareText, so they always
        // match.
        builder.AddAttribute(110, "title", ShareText(group.Value, own));
        builder.OpenElement(111, "i");
        // Negative groups get the red bar. Share uses the absolute value, so the bar's length is
        // the size of the debt.
        builder.AddAttribute(112, "class", group.Value < 0 ? "wl-row__share--owe" : "");
        builder.AddAttribute(113, "style", "width:" + ShareWidth(group.Value, own));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(114, "span");
        builder.AddAttribute(115, "class", "wl-row__pct num");
        builder.AddContent(116, ShareText(group.Value, own));
        builder.CloseElement();

        builder.OpenElement(117, "span");
        // Negative values also get the loss class on the figure.
        builder.AddAttribute(118, "class", "wl-row__value num " + (group.Value < 0 ? "loss" : ""));
        builder.AddContent(119, Money.Compact(group.Value));
        builder.CloseElement();

        builder.OpenComponent<Icon>(120);
        builder.AddComponentParameter(121, "Name", "chevron-right");
        builder.AddComponentParameter(122, "Size", 14d);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Built as a new fragment on each read. It reads _tab when it runs, and the wl-tab--on class
    /// it sets is also the selector that OpenAsync passes to script.
    /// </summary>
    private RenderFragment TabBar => builder =>
    {
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "wl-tabs");
        builder.AddAttribute(132, "role", "tablist");
        builder.AddAttribute(133, "aria-label", "Wealth sections");
        // Added with no value, so it renders as a bare attribute.
        builder.AddAttribute(134, "data-swipe-tabs");
        foreach (var (tab, label) in Tabs)
        {
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "type", "button");
            builder.AddAttribute(137, "role", "tab");
            // Each button also gets a class named after its tab, for example wl-tab--plans.
            builder.AddAttribute(138, "class", "wl-tab wl-tab--" + tab.ToString().ToLowerInvariant() + " " + (_tab == tab ? "wl-tab--on" : ""));
            builder.AddAttribute(139, "aria-selected", _tab == tab ? "true" : "false");
            // The deconstructed tab is a new variable on each pass, so each button's lambda opens
            // its own tab.
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(tab)));
            builder.AddContent(141, label);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    // The market figure's note: the household's all-time XIRR when it is known,
    // otherwise only that the value is at the latest quotes.
    private string MarketNote => _person is null && _market?.Xirr is double xirr
        ? $"XIRR {xirr * 100d:0.0}% · all time"
        : "at latest quotes";

    // ?tab=overview|accounts|holdings|plans overrides the tab the path implies.
    //
    // ?vest=<id> opens the stock plans on that grant. It overrides the tab.
    private string? Query(string name)
    {
        // Reads the query from the full current address on each call. Pairs split at the first
        // '=', so a value may itself contain '='. Keys with no '=' are skipped, and the first
        // matching key wins: for ?tab=plans&tab=overview, Query("tab") is "plans".
        var qs = new Uri(Nav.Uri).Query.TrimStart('?');
        foreach (var pair in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv[0] == name && kv.Length == 2)
                return Uri.UnescapeDataString(kv[1]);
        }
        return null;
    }

    /// <summary>
    /// An absent or malformed vest value parses as no grant, so the page falls back to ?tab and
    /// then the path.
    /// </summary>
    private Guid? VestId => Guid.TryParse(Query("vest"), out var id) ? id : null;

    // The member the page is narrowed to, or null for the whole household.
    private Guid? _person => View.For(Session.HouseholdId);

    /// <summary>
    /// The subtitle follows the selected tab. Overview and any other value share the last line.
    /// </summary>
    private string Subtitle => _tab switch
    {
        Tab.Accounts => "Banks, cards, loans and everything else you have set up.",
        Tab.Holdings => "What you own in the market, and how it is doing.",
        Tab.Plans    => "RSU and ESOP grants, and what is still to vest. Unvested units are not in your net worth.",
        _            => "Everything you have and owe, in one place."
    };

    /// <summary>
    /// Subscribes to navigation and person changes before the first load, and Dispose removes both.
    /// The overview shows the skeleton until that load completes.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Nav.LocationChanged += OnLocationChanged;

        // Switching the person reloads the overview.
        View.Changed += OnPersonChanged;
        return ShowAsync(TabFromAddress());
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (_disposed)
            return;

        // Only a navigation that lands on this page moves its tab.
        if (!IsOwnAddress())
            return;

        // Navigation events arrive outside the renderer's context, so the work is queued through
        // InvokeAsync. StateHasChanged is needed because this is not a UI event: Overview also
        // renders from its load, but the other tabs render only from here.
        _ = InvokeAsync(async () =>
        {
            // Checked again because disposal can happen between queuing and running.
            if (_disposed)
                return;

            await ShowAsync(TabFromAddress());
            StateHasChanged();
        });
    }

    private bool IsOwnAddress()
    {
        // Example: /investments/?vest=x trims to investments. A deeper path such as wealth/more
        // matches none of the three and is ignored.
        var path = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/');
        return path is "wealth" or "accounts" or "investments";
    }

    private void OnPersonChanged()
    {
        _ = InvokeAsync(async () =>
        {
            // Other tabs skip the reload. Going back to Overview runs ShowAsync, which loads fresh
            // figures anyway.
            if (_disposed || _tab != Tab.Overview)
                return;
            await LoadOverviewAsync();
        });
    }

    public void Dispose()
    {
        _disposed = true;
        Nav.LocationChanged -= OnLocationChanged;
        View.Changed -= OnPersonChanged;
        // Passes the same method that ShowAsync registered, so the bus can drop this page's
        // reload.
        Refresh.ClearReload(LoadOverviewAsync);
    }

    /// <summary>
    /// Enum.TryParse also accepts numbers, so ?tab=1 gives Accounts. ?tab=9 parses, but it is not a
    /// defined value, so it falls through to the path.
    /// </summary>
    private Tab TabFromAddress()
    {
        // ?vest is checked first: it names a grant on the stock plans tab, and
        // every path it can arrive under reads as some other tab.
        if (VestId is not null)
            return Tab.Plans;

        // An explicit tab wins over the path.
        if (Enum.TryParse<Tab>(Query("tab"), ignoreCase: true, out var named)
            && Enum.IsDefined(named))
            return named;

        // With no tab named, the path decides: /accounts opens Accounts, /investments opens
        // Holdings, and /wealth or anything else opens Overview.
        var path = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/');
        return path switch
        {
            "accounts"    => Tab.Accounts,
            "investments" => Tab.Holdings,
            _             => Tab.Overview,
        };
    }

    /// <summary>
    /// Used by every in-page click. ShowAsync runs first so the tab is set, and then script
    /// receives the selector of the selected button.
    /// </summary>
    private async Task OpenAsync(Tab tab)
    {
        await ShowAsync(tab);

        await JS.InvokeVoidAsync("teldaRex.revealTab", ".wl-tab--on");
    }

    /// <summary>
    /// Only sets the tab and, for Overview, reloads. Leaving Overview keeps the loaded figures, so
    /// the hidden panel still holds them.
    /// </summary>
    private async Task ShowAsync(Tab tab)
    {
        _tab = tab;

        // Only Overview keeps its own reload.
        if (tab == Tab.Overview)
        {
            Refresh.SetReload(LoadOverviewAsync);
            await LoadOverviewAsync();
        }
    }

    /// <summary>
    /// Reads the household and member once at the start, so every query and filter in one load uses
    /// the same narrowing, even if the person changes during an await.
    /// </summary>
    private async Task LoadOverviewAsync()
    {
        var h = Session.HouseholdId;
        var person = _person;

        var all = await AccountsSvc.ListAsync(h);
        // With no member every account is kept; otherwise only accounts whose MemberId equals that
        // member.
        var accounts = all.Where(a => person is not null ? a.MemberId == person : true).ToList();
        var mine = accounts.Select(a => a.Id).ToHashSet();

        var netWorth = await NetWorth.GetSummaryAsync(h);
        var market = await Portfolio.GetSummaryAsync(h);

        // For a member, the figures are narrowed to that member's accounts.
        _market = market;

        // For a member, the total is the sum of the net-worth values keyed by that member's
        // account ids, so anything not keyed by one of them drops out. Example: values {A: 100000,
        // B: 50000} where only A is theirs give 100000.
        _overview = WealthOverview.From(accounts, netWorth.AccountValues,
            person is null ? netWorth.Total
                           : netWorth.AccountValues.Where(kv => mine.Contains(kv.Key)).Sum(kv => kv.Value));

        _accountCount = accounts.Count;

        // For the household this is the portfolio's value. For a member it is their holdings from
        // the equity query, summed by value in INR.
        _marketValue = person is null
            ? market.MarketValue
            : (await Equity.GetHoldingsAsync(h)).Where(x => mine.Contains(x.AccountId)).Sum(x => x.MarketValueInr);

        // A member's allocation is the household's allocation narrowed to
        // their accounts.
        var alloc = person is null
            ? netWorth.ByAssetClass
            : (await Allocation.GetAllocationAsync(h)).Rows
                .Select(r => new AssetClassSlice(r.AssetClass, r.Accounts.Where(a => mine.Contains(a.AccountId)).Sum(a => a.CurrentValue)))
                .Where(x => x.Value != 0).OrderByDescending(x => x.Value).ToList();

        // Example for the member path: a class row holding A at 60000 and B at 40000, with only A
        // theirs, becomes a 60000 slice. A class held only in B sums to zero and is dropped, and
        // slices run largest first. The household path takes ByAssetClass as given.
        _slices = alloc.Select(s => new DonutChart.Slice(
                Display.AssetClassLabel(s.AssetClass), s.Value, Palette.ForAssetClass(s.AssetClass), Display.AssetClassIcon(s.AssetClass)))
            .ToList();

        // Also reached from the refresh bus, person changes and navigation, not only from clicks,
        // so the method asks for a render itself.
        StateHasChanged();
    }

    // Each group opens the tab that lists it.
    private static Tab TabOf(WealthGroupKind kind) => kind switch
    {
        WealthGroupKind.Investments => Tab.Holdings,
        WealthGroupKind.StockPlans  => Tab.Plans,
        _                           => Tab.Accounts,
    };

    /// <summary>
    /// Any kind not listed, including ones added later, is named "Other assets".
    /// </summary>
    private static string NameOf(WealthGroupKind kind) => kind switch
    {
        WealthGroupKind.Banking      => "Banking",
        WealthGroupKind.Investments  => "Investments",
        WealthGroupKind.StockPlans   => "Stock plans",
        WealthGroupKind.CreditAndLoans => "Credit & loans",
        _                            => "Other assets",
    };

    /// <summary>
    /// Falls back to the gem icon for the same unlisted kinds that NameOf calls other assets.
    /// </summary>
    private static string IconOf(WealthGroupKind kind) => kind switch
    {
        WealthGroupKind.Banking      => "landmark",
        WealthGroupKind.Investments  => "trending-up",
        WealthGroupKind.StockPlans   => "briefcase",
        WealthGroupKind.CreditAndLoans => "wallet",
        _                            => "gem",
    };

    // A share of what is owned, because that is what the page is about: net worth
    // is shown on the card above, and a bar against it could only ever be 100%.
    // A debt counts by its size, and no bar runs past the full width.
    private static double Share(decimal value, decimal own)
        => own <= 0 ? 0 : Math.Min(1, (double)(Math.Abs(value) / own));

    /// <summary>
    /// Example: a value of -20000 against an own of 80000 gives 0.25, so width:25%. A value of
    /// 120000 against 100000 is capped at 100%, and an own of zero or less gives 0%. The invariant
    /// culture keeps a dot in the CSS, as in 12.3%.
    /// </summary>
    private static string ShareWidth(decimal value, decimal own)
        => (Share(value, own) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Rounded to a whole number for display, so 12.34% shows as 12%.
    /// </summary>
    private static string ShareText(decimal value, decimal own)
        => (Share(value, own) * 100).ToString("0") + "%";

    /// <summary>
    /// Zero accounts means the group holds only property, metals or manual assets.
    /// </summary>
    private static string CountText(WealthGroup g) => g.Accounts switch
    {
        0 => "property, metals and manual assets",
        1 => "1 account",
        _ => $"{g.Accounts} accounts",
    };
}
