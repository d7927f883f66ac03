/*
 * Shows a household's detected subscriptions as three summary cards above a searchable,
 * filterable, sortable table, with row actions to rename, hide or restore. The overview is fetched
 * from the subscription service for the session's household at initialization and by ReloadAsync,
 * and every render reads that one cached result. Search text, filter key, sort column and
 * direction live in private fields. Typing, clicking a pill or clicking a header changes them, and
 * the re-render rebuilds the table through Shown, which filters, searches and orders the cached
 * rows without calling the service. Hiding or restoring calls the service and then reloads the
 * whole overview.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Budgeting;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The subscriptions overview: what is due, what is paying, and what is going to leave the account.
/// </summary>
public class SubscriptionsPanel : ComponentBase
{
    /// <summary>
    /// Supplies the household id that scopes every service call here: loading, hiding and
    /// restoring.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ISubscriptionService Subscriptions { get; set; } = default!;

    /// <summary>
    /// Fires when the user asks to rename a subscription by hand.
    /// </summary>
    [Parameter] public EventCallback<DetectedSubscription> OnRename { get; set; }

    /// <summary>
    /// Null until the first load finishes, which BuildRenderTree shows as the loading card. Each
    /// load replaces it with a new overview rather than editing it in place.
    /// </summary>
    private SubscriptionOverview? _data;
    /// <summary>
    /// Raw text as typed. Shown trims it before matching, so input of only spaces counts as no
    /// search.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Holds "All", "Stopped", "Hidden" or a BillingCycle name produced by Filters. Any value other
    /// than the first three is matched against cycle names in Shown's default arm.
    /// </summary>
    private string _filter = "All";
    /// <summary>
    /// The table starts sorted by payment date, ascending, because _descending starts false.
    /// </summary>
    private Sort _sort = Sort.Date;
    /// <summary>
    /// SortBy flips this only when the already active column is clicked again.
    /// </summary>
    private bool _descending;

    private enum Sort { Name, Date, Amount }

    /// <summary>
    /// Rendered instead of the cards and table when the overview's All list is empty.
    /// </summary>
    private const string EmptyMarkup =
        "<div class=\"card subs__empty\"><div class=\"empty\"><div class=\"empty__spark\">✦</div>\n"
        + "<p>No subscriptions found yet.</p>\n"
        + "<p class=\"bud-empty__hint\">They appear here by themselves once a merchant has charged a similar amount at a regular interval, usually after three charges.</p></div></div>";

    /// <summary>
    /// Written at the end of every render, whichever of the three states is shown. The phone media
    /// query places table cells by nth-child, so it depends on the five-cell order that RenderRow
    /// writes.
    /// </summary>
    private const string Styles = """
        <style>
            .bud-stats.subs__stats { grid-template-columns:repeat(3, minmax(0, 1fr)); }
            .subs__due .bud-stat__figure { color:var(--on-brand); }
            .subs__due .bud-stat__sub { color:var(--brand-200); }
            .subs__next-name { font-family:var(--font-display); font-size:1.75rem; line-height:1.15; color:var(--text-strong); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .subs__tools { display:flex; align-items:center; gap:12px; flex-wrap:wrap; margin-bottom:12px; }
            .subs__search { flex:1 1 14rem; min-width:0; }
            .subs__filter { font-size:12px; padding:6px 12px; }
            .subs__table { width:100%; border-collapse:separate; border-spacing:0; font-size:var(--step-sm); }
            .subs__table th { position:sticky; top:0; z-index:1; background:var(--surface); text-align:left; font-size:var(--step-xs); font-weight:600;
                color:var(--text-muted); padding:8px 10px; border-bottom:1px solid var(--divider); white-space:nowrap; }
            .subs__table td { padding:8px 10px; border-bottom:1px solid var(--divider); vertical-align:middle; }
            .subs__table tbody tr:last-child td { border-bottom:0; }
            .subs__table th.subs__num, .subs__num { text-align:right; }
            .subs__sort { border:0; background:none; padding:0; font:inherit; color:inherit; cursor:pointer; }
            .subs__sort:hover, .subs__sort--on { color:var(--text-strong); }
            .subs__name-cell { display:flex; align-items:center; gap:10px; min-width:0; }
            .subs__name-text { display:flex; flex-direction:column; min-width:0; }
            .subs__name { font-weight:700; color:var(--text-strong); }
            .subs__sub, .subs__state { font-size:var(--step-xs); color:var(--text-muted); }
            .subs__cycle { font-size:var(--step-xs); padding:3px 9px; border-radius:7px; background:var(--surface-2); color:var(--text); white-space:nowrap; }
            .subs__date { display:block; color:var(--text-strong); white-space:nowrap; }
            .subs__state { display:block; }
            .subs__state:empty { display:none; }
            .subs__state--over { color:var(--red-600); font-weight:600; }
            .subs__amount { font-weight:700; color:var(--text-strong); white-space:nowrap; }
            .subs__act { width:1%; white-space:nowrap; text-align:right; }
            .subs__hide { display:inline-grid; place-items:center; width:26px; height:26px; border:0; border-radius:7px; background:none; color:var(--text-tertiary); cursor:pointer; }
            .subs__hide:hover { background:var(--red-tint); color:var(--red-600); }
            .subs__rename:hover { background:var(--brand-050); color:var(--text-strong); }
            .subs__row--off .subs__name, .subs__row--off .subs__date, .subs__row--off .subs__amount { color:var(--text-muted); font-weight:500; }
            @media (min-width:1101px) { .subs__scroll { max-height:calc(calc(100dvh / var(--zoom, 1)) - 470px); overflow-y:auto; } }
            /* A phone: each subscription is a two-line row, so the amount and actions never scroll off. */
            @media (max-width:760px) {
                .bud-stats.subs__stats { grid-template-columns:repeat(2, minmax(0, 1fr)); }
                .subs__due { grid-column:1 / -1; }
                .subs__next-name { font-size:1.2rem; }
                .subs__annual .bud-stat__figure { font-size:1.2rem; }
                .subs__table, .subs__table tbody { display:block; }
                .subs__table thead { display:none; }
                .subs__row { display:grid; grid-template-columns:minmax(0, 1fr) auto; column-gap:10px; align-items:center; padding:10px 0; border-bottom:1px solid var(--divider); }
                .subs__row:last-child { border-bottom:0; }
                .subs__table td { display:block; padding:0; border:0; }
                .subs__row > td:nth-child(1) { grid-column:1; grid-row:1; }
                .subs__row > td:nth-child(4) { grid-column:2; grid-row:1; }
                .subs__row > td:nth-child(2) { grid-column:1; grid-row:2; padding:6px 0 0 40px; }
                .subs__row > td:nth-child(3) { grid-column:1; grid-row:3; padding:4px 0 0 40px; }
                .subs__row > td:nth-child(5) { grid-column:2; grid-row:2 / span 2; width:auto; align-self:end; }
                .subs__date { display:inline; }
                .subs__state { display:inline; margin-left:6px; }
                .subs__filter { min-height:36px; }
            }
            @media (pointer: coarse) { .subs__hide { width:40px; height:40px; } }
        </style>
        """;

    /// <summary>
    /// ComponentBase renders once before this task completes, so the first paint shows the loading
    /// card. It renders again once _data is set.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Used by initialization, ReloadAsync, HideAsync and RestoreAsync. It only assigns _data and
    /// leaves redrawing to the caller or to the event that triggered it.
    /// </summary>
    private async Task LoadAsync() => _data = await Subscriptions.GetAsync(Session.HouseholdId);

    /// <summary>Reloads the overview and redraws the panel.</summary>
    public async Task ReloadAsync()
    {
        // This method is meant to be called from outside the component's own event handlers, so no
        // event re-render follows it.
        await LoadAsync();
        // Without this call the new data would stay unseen until the next event on the panel.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once into a local so the null check, the empty check and all rendering below use
        // the same snapshot.
        var data = _data;
        if (data is null)
        {
            // Sequence numbers are hard-coded in separate ranges: 0 and 1 here, 100s for stats,
            // 200s for the list, 400s for rows and 900 for styles. The diff matches frames by
            // these numbers, so each must stay constant for its position and not be shared between
            // branches.
            builder.AddMarkupContent(0, "<div class=\"card\"><div class=\"empty\"><p>Loading…</p></div></div>");
        }
        else if (data.All.Count == 0)
        {
            builder.AddMarkupContent(1, EmptyMarkup);
        }
        else
        {
            // The cards come before the list in the output, and both read the same snapshot.
            RenderStats(builder, data);
            RenderList(builder, data);
        }
        // Its high sequence number keeps the style block after the frames of whichever branch ran
        // above.
        builder.AddMarkupContent(900, Styles);
    }

    /// <summary>The three cards at the top: due this month, next payment, annual spending.</summary>
    private static void RenderStats(RenderTreeBuilder b, SubscriptionOverview data)
    {
        // The method is static, so the cards read only the overview and never the search, filter
        // or sort state. They always summarise the whole overview, whatever the table below is
        // showing.
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "bud-stats subs__stats");

        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "card card--dark bud-stat subs__due");
        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "section-label");
        b.AddContent(106, "Due in ");
        // The month name comes from the overview's own Today and is formatted with the current
        // culture, not read from the machine clock.
        b.AddContent(107, data.Today.ToString("MMMM"));
        b.CloseElement();
        b.AddMarkupContent(108, "\n");
        b.OpenElement(109, "span");
        b.AddAttribute(110, "class", "bud-stat__figure");
        // The due and remaining totals arrive precomputed from the service; this panel only
        // formats them with Money.Inr0.
        b.AddContent(111, Money.Inr0(data.DueThisMonth));
        b.CloseElement();
        b.AddMarkupContent(112, "\n");
        b.OpenElement(113, "p");
        b.AddAttribute(114, "class", "bud-stat__sub");
        b.AddContent(115, "Remaining to pay: ");
        b.AddContent(116, Money.Inr0(data.RemainingThisMonth));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(117, "\n");

        b.OpenElement(118, "div");
        b.AddAttribute(119, "class", "card bud-stat subs__next");
        b.AddMarkupContent(120, "<div class=\"section-label\">Next payment</div>");
        // The property pattern binds next only when NextPayment is non-null. Otherwise the card
        // shows "Nothing due" in place of a name, date and amount.
        if (data.NextPayment is { } next)
        {
            b.OpenElement(121, "span");
            b.AddAttribute(122, "class", "subs__next-name");
            b.AddContent(123, next.Name);
            b.CloseElement();
            b.AddMarkupContent(124, "\n");
            b.OpenElement(125, "p");
            b.AddAttribute(126, "class", "bud-stat__sub");
            b.AddContent(127, next.NextDue.ToString("d MMMM"));
            b.AddContent(128, " · ");
            b.AddContent(129, Money.Inr0(next.Amount));
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(130, "<span class=\"subs__next-name\">Nothing due</span>");
        }
        b.CloseElement();
        b.AddMarkupContent(131, "\n");

        b.OpenElement(132, "div");
        b.AddAttribute(133, "class", "card bud-stat subs__annual");
        b.AddMarkupContent(134, "<div class=\"section-label\">Annual spending</div>\n");
        b.OpenElement(135, "span");
        b.AddAttribute(136, "class", "bud-stat__figure");
        b.AddContent(137, Money.Inr0(data.AnnualSpending));
        b.CloseElement();
        b.AddMarkupContent(138, "\n");
        b.OpenElement(139, "p");
        b.AddAttribute(140, "class", "bud-stat__sub");
        // Active is counted here and BillingCycles picks singular or plural. For example, 5 active
        // subscriptions over 2 cycles reads "5 subscriptions · 2 billing cycles", while 1 cycle
        // reads "billing cycle".
        b.AddContent(141, data.Active.Count());
        b.AddContent(142, " subscriptions · ");
        b.AddContent(143, data.BillingCycles);
        b.AddContent(144, " billing ");
        b.AddContent(145, data.BillingCycles == 1 ? "cycle" : "cycles");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>The card with search, filters and the sortable table.</summary>
    private void RenderList(RenderTreeBuilder b, SubscriptionOverview data)
    {
        // Lays out a tools row (search box and filter pills), then a scrolling table whose header
        // buttons drive sorting and whose body comes from Shown.
        b.OpenElement(200, "div");
        b.AddAttribute(201, "class", "card subs__card");

        b.OpenElement(202, "div");
        b.AddAttribute(203, "class", "subs__tools");
        b.OpenElement(204, "input");
        b.AddAttribute(205, "class", "subs__search");
        b.AddAttribute(206, "type", "search");
        b.AddAttribute(207, "placeholder", "Search subscriptions");
        b.AddAttribute(208, "aria-label", "Search subscriptions");
        // The value and oninput pair plus SetUpdatesAttributeName are the expanded form of a
        // two-way binding. Each keystroke stores the text in _search and triggers a re-render, and
        // the renderer is told that the handler updates "value".
        b.AddAttribute(209, "value", BindConverter.FormatValue(_search));
        b.AddAttribute(210, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _search = value, _search));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(211, "\n");
        b.OpenElement(212, "div");
        b.AddAttribute(213, "class", "pill-tabs subs__filters");
        b.AddAttribute(214, "data-roving");
        // A pill exists only for groups Filters yields: All always, the others only when they have
        // rows. The foreach variable is fresh on each iteration, so each button's lambda captures
        // its own key.
        foreach (var f in Filters(data))
        {
            b.OpenElement(215, "button");
            b.AddAttribute(216, "type", "button");
            // The "active" class marks the pill whose key equals the current _filter.
            b.AddAttribute(217, "class", "pill-tab subs__filter " + (_filter == f.Key ? "active" : ""));
            b.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _filter = f.Key));
            b.AddContent(219, f.Label);
            b.AddContent(220, " · ");
            b.AddContent(221, f.Count);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(222, "\n\n");

        b.OpenElement(223, "div");
        b.AddAttribute(224, "class", "subs__scroll");
        b.OpenElement(225, "table");
        b.AddAttribute(226, "class", "subs__table");
        b.OpenElement(227, "thead");
        b.OpenElement(228, "tr");

        // Each sortable header is a button that calls SortBy for its column. Arrow puts an arrow
        // only on the active column.
        b.OpenElement(229, "th");
        b.AddAttribute(230, "scope", "col");
        b.OpenElement(231, "button");
        b.AddAttribute(232, "type", "button");
        b.AddAttribute(233, "class", "subs__sort " + (_sort == Sort.Name ? "subs__sort--on" : ""));
        b.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(Sort.Name)));
        b.AddContent(235, "Name ");
        b.AddContent(236, Arrow(Sort.Name));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(237, "\n");
        // Billing cycle is a plain header with no sort button.
        b.AddMarkupContent(238, "<th scope=\"col\">Billing cycle</th>\n");

        b.OpenElement(239, "th");
        b.AddAttribute(240, "scope", "col");
        b.OpenElement(241, "button");
        b.AddAttribute(242, "type", "button");
        b.AddAttribute(243, "class", "subs__sort " + (_sort == Sort.Date ? "subs__sort--on" : ""));
        b.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(Sort.Date)));
        b.AddContent(245, "Payment date ");
        b.AddContent(246, Arrow(Sort.Date));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(247, "\n");

        b.OpenElement(248, "th");
        b.AddAttribute(249, "scope", "col");
        b.AddAttribute(250, "class", "subs__num");
        b.OpenElement(251, "button");
        b.AddAttribute(252, "type", "button");
        b.AddAttribute(253, "class", "subs__sort " + (_sort == Sort.Amount ? "subs__sort--on" : ""));
        b.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(Sort.Amount)));
        b.AddContent(255, "Amount ");
        b.AddContent(256, Arrow(Sort.Amount));
        b.CloseElement();
        b.CloseElement();
        // The actions column header has no visible text but carries an aria-label for screen
        // readers.
        b.AddMarkupContent(257, "\n<th scope=\"col\" aria-label=\"Actions\"></th>");

        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(258, "\n");

        b.OpenElement(259, "tbody");
        // Each row gets the overview's Today, so due, overdue and paid states are judged against
        // the service's date.
        foreach (var s in Shown(data))
            RenderRow(b, s, data.Today);
        b.CloseElement();
        b.CloseElement();

        // Shown builds a new lazy query on each call, so this second call runs the filter, search
        // and sort again to test for emptiness. The message appears after the table, below an
        // empty tbody.
        if (!Shown(data).Any())
            b.AddMarkupContent(260, "<div class=\"empty\"><p>Nothing matches.</p></div>");

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>One table row: name, billing cycle, payment date and state, amount, actions.</summary>
    private void RenderRow(RenderTreeBuilder b, DetectedSubscription s, DateOnly today)
    {
        // Writes five cells in a fixed order: name, cycle, date with state, amount, actions. The
        // phone CSS places cells by that position.
        b.OpenElement(400, "tr");
        // A row is dimmed when it is stopped or hidden. Only active, visible rows get no modifier.
        b.AddAttribute(401, "class", "subs__row " + (s.IsActive && !s.IsHidden ? "" : "subs__row--off"));
        // The merchant key on the row is the same key that Hide and Restore send to the service.
        b.AddAttribute(402, "data-merchant", s.MerchantKey);

        b.OpenElement(403, "td");
        b.OpenElement(404, "div");
        b.AddAttribute(405, "class", "subs__name-cell");
        b.OpenElement(406, "span");
        b.AddAttribute(407, "class", "tile tile--sm bud-cattile");
        // Falls back to the subscription name when there is no category, so every tile still gets
        // a colour.
        b.AddAttribute(408, "style", "color:" + Palette.ForCategory(s.CategoryName ?? s.Name));
        b.OpenComponent<Icon>(409);
        // Passes an empty string rather than null when the subscription has no category.
        b.AddComponentParameter(410, "Name", Display.CategoryIcon(s.IconKey, s.CategoryName ?? ""));
        b.AddComponentParameter(411, "Size", 15d);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(412, "\n");
        b.OpenElement(413, "div");
        b.AddAttribute(414, "class", "subs__name-text");
        b.OpenElement(415, "span");
        b.AddAttribute(416, "class", "subs__name");
        b.AddContent(417, s.Name);
        b.CloseElement();
        b.AddMarkupContent(418, "\n");
        b.OpenElement(419, "span");
        b.AddAttribute(420, "class", "subs__sub");
        // Drops null or empty parts so no stray separator shows. A category "Streaming" with no
        // account gives "Streaming"; with account "Savings" it gives "Streaming · Savings".
        b.AddContent(421, string.Join(" · ", new[] { s.CategoryName, s.AccountName }.Where(x => !string.IsNullOrEmpty(x))));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(422, "\n");

        b.OpenElement(423, "td");
        b.OpenElement(424, "span");
        b.AddAttribute(425, "class", "subs__cycle");
        b.AddContent(426, CycleLabel(s.Cycle));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(427, "\n");

        b.OpenElement(428, "td");
        b.OpenElement(429, "span");
        b.AddAttribute(430, "class", "subs__date num");
        // PaymentDate chooses between the next due date and the last charge date.
        b.AddContent(431, PaymentDate(s, today).ToString("d MMM yyyy"));
        b.CloseElement();
        b.AddMarkupContent(432, "\n");
        b.OpenElement(433, "span");
        b.AddAttribute(434, "class", "subs__state " + StateClass(s, today));
        // The state text can be empty. The .subs__state:empty rule then hides the span, so no
        // blank line is left.
        b.AddContent(435, StateText(s, today));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(436, "\n");

        b.OpenElement(437, "td");
        b.AddAttribute(438, "class", "subs__num");
        b.OpenElement(439, "span");
        b.AddAttribute(440, "class", "subs__amount num");
        b.AddContent(441, Money.Inr0(s.Amount));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(442, "\n");

        b.OpenElement(443, "td");
        b.AddAttribute(444, "class", "subs__act");
        // Hidden rows offer only Restore. Visible rows get Rename and "Not a subscription".
        if (s.IsHidden)
        {
            b.OpenElement(445, "button");
            b.AddAttribute(446, "type", "button");
            b.AddAttribute(447, "class", "btn subs__restore");
            b.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync(s)));
            b.AddContent(449, "Restore");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(450, "button");
            b.AddAttribute(451, "type", "button");
            // Reuses the subs__hide button shape and adds subs__rename. Its hover rule comes later
            // in the styles with equal specificity, so it replaces the red hover.
            b.AddAttribute(452, "class", "subs__hide subs__rename");
            b.AddAttribute(453, "title", "Rename");
            b.AddAttribute(454, "aria-label", "Rename " + s.Name);
            // Renaming is handed to the parent through OnRename. Nothing here changes data or
            // reloads.
            b.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRename.InvokeAsync(s)));
            b.OpenComponent<Icon>(456);
            b.AddComponentParameter(457, "Name", "pencil");
            b.AddComponentParameter(458, "Size", 13d);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(459, "\n");
            b.OpenElement(460, "button");
            b.AddAttribute(461, "type", "button");
            b.AddAttribute(462, "class", "subs__hide");
            b.AddAttribute(463, "title", "Not a subscription");
            b.AddAttribute(464, "aria-label", s.Name + " is not a subscription");
            b.AddAttribute(465, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideAsync(s)));
            b.OpenComponent<Icon>(466);
            b.AddComponentParameter(467, "Name", "x");
            b.AddComponentParameter(468, "Size", 14d);
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>Stops this charge being treated as a subscription.</summary>
    private async Task HideAsync(DetectedSubscription s)
    {
        // No StateHasChanged is needed here. The click callback is bound to this component, which
        // re-renders after the returned task completes, and by then _data holds the reloaded
        // overview.
        await Subscriptions.HideAsync(Session.HouseholdId, s.MerchantKey);
        await LoadAsync();
    }

    private async Task RestoreAsync(DetectedSubscription s)
    {
        await Subscriptions.RestoreAsync(Session.HouseholdId, s.MerchantKey);
        await LoadAsync();
        // Once nothing is hidden, Filters stops yielding the Hidden pill. Falling back to All
        // keeps the view off a filter that has no tab and no rows.
        if (!_data!.All.Any(x => x.IsHidden) && _filter == "Hidden") _filter = "All";
    }

    private void SortBy(Sort sort)
    {
        // Clicking the same column flips the direction, and a new column starts ascending. From
        // Date ascending: Date gives descending, Date again gives ascending, then Amount gives
        // Amount ascending.
        _descending = _sort == sort && !_descending;
        _sort = sort;
    }

    /// <summary>
    /// Shows a down arrow for descending, an up arrow for ascending and nothing on inactive
    /// columns.
    /// </summary>
    private string Arrow(Sort sort) => _sort == sort ? (_descending ? "↓" : "↑") : "";

    /// <summary>
    /// Counts come from the whole overview and ignore the search text. Each cycle gets a pill only
    /// when at least one active subscription uses it, keyed by its enum name. Stopped counts
    /// inactive ones that are not hidden. Hidden counts hidden ones whether active or not.
    /// </summary>
    private static IEnumerable<(string Key, string Label, int Count)> Filters(SubscriptionOverview data)
    {
        // Materialised once so each per-cycle count does not enumerate Active again.
        var active = data.Active.ToList();
        yield return ("All", "All", active.Count);
        // Cycle pills follow the enum's declared order, with the Half-yearly label from
        // CycleLabel.
        foreach (var cycle in Enum.GetValues<BillingCycle>())
        {
            int n = active.Count(s => s.Cycle == cycle);
            if (n > 0) yield return (cycle.ToString(), CycleLabel(cycle), n);
        }
        int stopped = data.All.Count(s => !s.IsActive && !s.IsHidden);
        if (stopped > 0) yield return ("Stopped", "Stopped", stopped);
        int hidden = data.All.Count(s => s.IsHidden);
        if (hidden > 0) yield return ("Hidden", "Hidden", hidden);
    }

    private IEnumerable<DetectedSubscription> Shown(SubscriptionOverview data)
    {
        // The All filter shows data.Active, the same set the All pill counts. Stopped and hidden
        // rows appear only under their own pills, using the same predicates as their counts in
        // Filters.
        var rows = _filter switch
        {
            "All" => data.Active,
            "Stopped" => data.All.Where(s => !s.IsActive && !s.IsHidden),
            "Hidden" => data.All.Where(s => s.IsHidden),
            _ => data.Active.Where(s => s.Cycle.ToString() == _filter),
        };

        // Whitespace-only search is ignored. Otherwise the trimmed text matches Name or
        // CategoryName case-insensitively, and a missing category counts as no match. For example,
        // " gym " matches a name "City Gym".
        if (!string.IsNullOrWhiteSpace(_search))
            rows = rows.Where(s => s.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase)
                                   || (s.CategoryName?.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false));

        // Keys are boxed to object so one delegate type serves names, amounts and dates. Ordering
        // then uses the default comparer on the boxed values, which works because every key within
        // one sort has the same type.
        Func<DetectedSubscription, object> key = _sort switch
        {
            Sort.Name => s => s.Name,
            Sort.Amount => s => s.Amount,
            _ => s => PaymentDate(s, data.Today),
        };

        // LINQ ordering is stable, so tied keys keep the order in which the overview supplied the
        // rows.
        return _descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
    }

    /// <summary>
    /// The date shown for a subscription: the next due date while it is active and not yet paid this
    /// month, otherwise the date it was last charged.
    /// </summary>
    private static DateOnly PaymentDate(DetectedSubscription s, DateOnly today)
        => s.IsActive && s.PaidThisMonth <= 0 ? s.NextDue : s.LastCharged;

    /// <summary>A single line describing where the subscription stands.</summary>
    private static string StateText(DetectedSubscription s, DateOnly today)
    {
        // Overdue is checked before paid. An active subscription that is neither gets an empty
        // string, which the CSS hides. Inactive ones always read "Last charge", matching
        // PaymentDate, which shows LastCharged for them.
        if (s.IsActive) return s.IsOverdue(today) ? "Expected, not seen yet" : (s.PaidThisMonth > 0 ? "Paid this month" : "");
        return "Last charge";
    }

    private static string StateClass(DetectedSubscription s, DateOnly today)
        => s.IsOverdue(today) ? "subs__state--over" : "";

    private static string CycleLabel(BillingCycle cycle) => cycle == BillingCycle.HalfYearly ? "Half-yearly" : cycle.ToString();
}
