/*
 * The Blazor page at /budget shows a household's budget across tabs: tracking a month or year
 * against its limits, a yearly plan grid, subscriptions, bills, and property and loan outlays. On
 * start it restores the year start and tab from PreferenceStore or ?tab=, checks the forecast to
 * decide whether the Property tab exists, ensures default categories and loads. The navigation and
 * save handlers end in LoadAsync. For the Plan tab LoadAsync fetches the plan year. Otherwise it
 * fetches the period summary, history, plan, forecast commitments, scheduled amounts and
 * subscriptions. Computed properties then turn that state into headings, advice text and ordered
 * lines, and small helpers format bars and history columns.
 */
namespace TeldaRex.App.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Budgeting;
using TeldaRex.Application.Properties;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

[Route("/budget")]
public partial class Budget : ComponentBase
{
    /// <summary>
    /// The tab to open, handed in as <c>?tab=</c>.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>Restored from <see cref="PreferenceStore"/>.</summary>
    private BudgetYearStart _yearStart = BudgetYearStart.January;

    /// <summary>
    /// Session supplies the HouseholdId passed to every service call on this page.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISubscriptionService Subscriptions { get; set; } = null!;
    [Inject] private IScheduledTransactionService Scheduled { get; set; } = null!;
    [Inject] private ICashFlowForecastService Forecast { get; set; } = null!;
    [Inject] private ITransactionService Txns { get; set; } = null!;
    [Inject] private IBudgetService Budgets { get; set; } = null!;

    // The five budget tabs, plus the property and loan outlays the forecast already
    // models.
    private enum View { Overview, Categories, Plan, Subscriptions, Bills, Property }
    /// <summary>
    /// Chosen in OnInitializedAsync and changed only through SwitchViewAsync.
    /// </summary>
    private View _view;

    /// <summary>
    /// Set once at start; Tabs leaves out Property while this is false.
    /// </summary>
    private bool _hasForecast;
    /// <summary>
    /// Together with _anchor this picks the span LoadAsync fetches; handlers keep _anchor on a
    /// StartOf boundary so it matches a PeriodOptions entry.
    /// </summary>
    private BudgetPeriod _period;
    private BudgetSummary? _summary;
    /// <summary>
    /// Loaded for the Plan tab, and also for Monthly tracking so OpenTrackCell can find the
    /// matching row; null for Yearly tracking.
    /// </summary>
    private BudgetPlanYear? _plan;
    /// <summary>
    /// A non-null value opens the cell editor; CellSavedAsync clears it.
    /// </summary>
    private CellEdit? _cell;
    private CategoryDto? _categoryEdit;
    private SubscriptionOverview? _subscriptions;
    private IReadOnlyList<BudgetPeriodResult> _previous = [];
    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<ForecastItem> _commitments = [];
    /// <summary>
    /// Scheduled amounts per Guid up to the summary's end, from BudgetAdvice.Committed; OverNote
    /// passes them to BudgetAdvice.Suggest.
    /// </summary>
    private IReadOnlyDictionary<Guid, decimal> _committed = new Dictionary<Guid, decimal>();
    private DateOnly _anchor = Today;
    /// <summary>
    /// Kept apart from _anchor so paging years in the plan leaves the tracked period alone;
    /// SwitchViewAsync copies _anchor in when the Plan tab opens.
    /// </summary>
    private DateOnly _planAnchor = Today;

    /// <summary>
    /// Both keys are read in OnInitializedAsync and written whenever the view or year start
    /// changes.
    /// </summary>
    private const string ViewKey = "ww.prefs.BudgetView";
    private const string YearStartKey = "ww.prefs.BudgetYearStart";
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>The start of the span Period means: a month's first, a year's first day.</summary>
    private DateOnly StartOf(DateOnly date) =>
        _period == BudgetPeriod.Monthly
            ? new DateOnly(date.Year, date.Month, 1)
            : BudgetResolver.YearOf(date, _yearStart)[0];

    /// <summary>Next year and the last six, or three months ahead and the last twelve.</summary>
    private IReadOnlyList<DateOnly> PeriodOptions
    {
        get
        {
            // With a May today in Monthly mode, now is May 1st and the list runs August, July,
            // June, then May back through the previous June: 15 entries. Yearly gives next year
            // plus this one and five before: 7 entries.
            var now = StartOf(Today);
            var options = new List<DateOnly>();
            if (_period == BudgetPeriod.Yearly)
            {
                options.Add(now.AddYears(1));
                options.AddRange(Enumerable.Range(0, 6).Select(i => now.AddYears(-i)));
            }
            else
            {
                options.AddRange(Enumerable.Range(1, 3).Reverse().Select(i => now.AddMonths(i)));
                options.AddRange(Enumerable.Range(0, 12).Select(i => now.AddMonths(-i)));
            }
            // An anchor picked outside this range, such as through the date input, is appended so
            // the picker can still show the current choice.
            if (!options.Contains(_anchor)) options.Add(_anchor);
            return options;
        }
    }

    private string PeriodChipLabel(DateOnly at)
    {
        // The current period gets a word label; other years use YearLabel and other months a short
        // month and year.
        if (_period == BudgetPeriod.Yearly) return at == StartOf(Today) ? "This year" : YearLabel(at);
        return at == StartOf(Today) ? "This month" : at.ToString("MMM yy");
    }

    private string YearLabel(DateOnly at)
    {
        var start = BudgetResolver.YearOf(at, _yearStart)[0];
        // A non-January start gives a two-year label: a year starting in 2030 reads "FY 2030–31",
        // and the modulo with the "00" format turns 2099 into "FY 2099–00". A January start gives
        // just the year.
        return _yearStart != BudgetYearStart.January ? $"FY {start.Year}–{(start.Year + 1) % 100:00}" : start.Year.ToString();
    }

    /// <summary>
    /// The Plan heading follows _planAnchor; the tracking tabs use the period heading for _anchor.
    /// </summary>
    private string Heading => _view switch
    {
        View.Plan => YearLabel(_planAnchor),
        View.Subscriptions => "Subscriptions",
        View.Bills => "Bills",
        View.Property => "Property and loans",
        _ => PeriodHeading,
    };

    private string PeriodHeading => _period == BudgetPeriod.Yearly ? YearLabel(_anchor) : _anchor.ToString("MMMM yyyy");

    /// <summary>
    /// Used inside the sentences of Subtitle, so months appear without their year.
    /// </summary>
    private string? SpanWord => _period == BudgetPeriod.Yearly ? YearLabel(_anchor) : _anchor.ToString("MMMM");

    private string? Subtitle
    {
        get
        {
            if (_view == View.Plan) return "The income you expect and what you mean to spend. Set a month for that month only, or from it on - it carries into every year ahead.";
            if (_view == View.Subscriptions) return "Found in your transactions: the same merchant, at a regular interval, for a similar amount.";
            if (_view == View.Bills) return "What is due, and what repeats.";
            if (_view == View.Property) return "What the property and its loans will ask for, month by month.";

            var s = _summary;
            if (s is null) return "";
            var span = SpanWord;

            // The checks run in order, each assuming the earlier ones failed: no limit, over the
            // limit, a period not begun, a closed period, then the current period judged by what
            // is left to spend.
            if (s.OverallLimit <= 0) return $"Plan a budget to see a safe daily spend for {span}.";
            if (s.OverallIsOver) return s.IsCurrent ? $"You're {Money.Inr0(s.OverallSpent - s.OverallLimit)} over {span}'s budget — anything more adds to the overrun." : $"{span} closed {Money.Inr0(s.OverallSpent - s.OverallLimit)} over budget.";
            // A period that has not started is spent to, but not down to. Say what it
            // is planning on, not what is missing.
            if (s.From > Today) return $"{Money.Inr0(s.OverallLimit)} planned for {span}.";
            // Only reached for a past period under its limit, so the amount left unspent is not
            // negative.
            if (!s.IsCurrent) return span + " closed at " + UsedPctText + "% of budget — " + Money.Inr0(s.OverallLimit - s.OverallSpent) + " left unspent.";
            // A negative Left means the subscriptions still due in this period would cost more
            // than the budget has left.
            if (Left is { Left: < 0 } hit) return $"Subscriptions still due will take you {Money.Inr0(-hit.Left)} over {span}'s budget.";
            // Any other case, including a null Left or a Left without a PerDay figure, is worded
            // as the last day of the span.
            return Left is { PerDay: { } perDay } left
                ? $"You can spend {Money.Inr0(perDay)}/day for the rest of {span}{(left.SubscriptionsDue > 0 ? ", after the subscriptions still due, and" : " and still")} finish under budget."
                : $"Last day of {span} — {Money.Inr0(s.OverallLimit - s.OverallSpent)} still available.";
        }
    }

    /// <summary>
    /// The limit guard prevents division by zero: 4500 spent of 6000 gives 0.75, shown as "75".
    /// </summary>
    private string UsedPctText => _summary is { OverallLimit: > 0 } s ? ((double)(s.OverallSpent / s.OverallLimit) * 100).ToString("0") : "0";

    // A category shows if the user planned it or actually spent in it. Zero-limit,
    // zero-spend system defaults (Investments, Transfers) don't.
    private static bool Shown(BudgetLine l) => l.HasLimit || l.Spent > 0;

    /// <summary>
    /// Only top-level lines; their sub-categories come through ChildrenOf.
    /// </summary>
    private IEnumerable<BudgetLine> TopLines => _summary is null
        ? []
        : _summary.Lines.Where(l => l.ParentId is null && Shown(l));

    /// <summary>
    /// Lines with a limit come first, ordered by how much of it is used, so 950 of 1000 ranks above
    /// 3000 of 5000. Unlimited lines score 0 and fall back to ordering by spend. At most 12 are
    /// kept.
    /// </summary>
    private IEnumerable<BudgetLine> ClosestLines => TopLines
        .OrderByDescending(l => l.HasLimit)
        .ThenByDescending(l => l.HasLimit ? l.Spent / l.Limit : 0)
        .ThenByDescending(l => l.Spent)
        .Take(12);

    // Sub-categories with nothing planned and nothing spent are noise, not a budget
    // line to watch.
    private IEnumerable<BudgetLine> ChildrenOf(BudgetLine parent)
    {
        // A line without a CategoryId cannot be a parent, so it has no children.
        if (_summary is null || parent.CategoryId is not { } id) return [];
        return _summary.Lines.Where(l => l.ParentId == id && Shown(l));
    }

    /// <summary>
    /// Recomputed on each access from the current summary and subscriptions; null inputs are passed
    /// through to BudgetAdvice.
    /// </summary>
    private BudgetLeft? Left => BudgetAdvice.LeftToSpend(_summary, _subscriptions);

    private string? OverNote
    {
        get
        {
            if (_summary is null) return null;
            // Suggest picks one over-budget line and, where it can, a line to take the overrun
            // from.
            var move = BudgetAdvice.Suggest(_summary.Lines, _committed);
            if (move is null) return null;
            return move.From is not null
                ? $"{move.Over.Name} is {Money.Inr0(move.OverBy)} over — consider moving {Money.Inr0(move.Amount)} from {move.From.Name}."
                : $"{move.Over.Name} is {Money.Inr0(move.OverBy)} over its budget.";
        }
    }

    /// <summary>
    /// The forecast outlays still due in the current period; none for any other.
    /// </summary>
    private async Task<IReadOnlyList<ForecastItem>> CommitmentsAsync(BudgetSummary period)
    {
        // Past and future periods show no commitments, so the forecast is not queried for them.
        if (!period.IsCurrent) return [];

        try
        {
            // Fetches two months from today, then keeps outlays with a positive amount that fall
            // between today and the period's end, ordered by date.
            var months = await Forecast.MonthsAsync(Session.HouseholdId, Today, 2);
            return months
                .SelectMany(m => m.Items)
                .Where(i => i.Date >= Today && i.Date <= period.To && i.Amount > 0)
                .OrderBy(i => i.Date)
                .ToList();
        }
        catch
        {
            // Any forecast failure leaves the list empty rather than stopping the page from
            // loading.
            return [];
        }
    }

    private async Task SwitchViewAsync(View view)
    {
        // Picking the tab already shown does nothing, so there is no reload and no second JS call.
        if (_view == view) return;

        _view = view;
        PreferenceStore.Set(ViewKey, view.ToString());
        // The plan opens on the year that holds the period being tracked.
        if (view == View.Plan) _planAnchor = _anchor;
        await LoadAsync();
        // Runs after the load, so the tab marked with the on class is the newly chosen one.
        await JS.InvokeVoidAsync("teldaRex.revealTab", ".bud-tab--on");
    }

    private async Task SetYearStartAsync(BudgetYearStart start)
    {
        if (_yearStart == start) return;

        _yearStart = start;
        PreferenceStore.Set(YearStartKey, start.ToString());
        // A new year start moves the year boundaries, so a Yearly anchor is snapped to the start
        // of its new year; a Monthly anchor stays the same.
        _anchor = StartOf(_anchor);
        await LoadAsync();
    }

    private async Task MoveYearAsync(int years)
    {
        // Only the plan's year moves; _anchor and the tracking tabs are untouched.
        _planAnchor = _planAnchor.AddYears(years);
        await LoadAsync();
    }

    private async Task GoToAsync(DateOnly anchor)
    {
        _anchor = StartOf(anchor);
        await LoadAsync();
    }

    private Task OnPeriodChange(ChangeEventArgs e)
    {
        // A value that is not a BudgetPeriod name is ignored and nothing reloads.
        if (!Enum.TryParse<BudgetPeriod>(e.Value?.ToString(), out var period)) return Task.CompletedTask;

        _period = period;
        // The old anchor may not be a boundary of the new period kind, so the view resets to the
        // current period.
        _anchor = StartOf(Today);
        return LoadAsync();
    }

    private Task OnAnchorChange(ChangeEventArgs e)
    {
        // Expects the yyyy-MM-dd form; any day parsed is snapped to its period start by GoToAsync.
        if (!DateOnly.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", out var anchor)) return Task.CompletedTask;
        return GoToAsync(anchor);
    }

    /// <summary>
    /// The last ?tab= value seen, so OnParametersSetAsync can tell a new query from the one already
    /// applied.
    /// </summary>
    private string? _tabQuery;

    protected override async Task OnInitializedAsync()
    {
        // Restored first, because StartOf and every later load depend on the year start.
        _yearStart = Enum.TryParse<BudgetYearStart>(PreferenceStore.Get(YearStartKey, ""), out var saved) ? saved : BudgetYearStart.January;

        // The Property tab shows only when the forecast has something in it.
        try
        {
            // Runs before the tab is chosen, because Tabs shows Property only when some month in
            // the next twelve has a positive total.
            var months = await Forecast.MonthsAsync(Session.HouseholdId, Today, 12);
            _hasForecast = months.Any(m => m.Total > 0);
        }
        catch
        {
            _hasForecast = false;
        }

        // ?tab= wins: the shell's last visit is the one you are coming back to. The
        // local copy still saves for when the query is not there at all.
        _view = (TabQuery ?? PreferenceStore.Get(ViewKey, "")) is var raw && Enum.TryParse<View>(raw, true, out var v) && Tabs.Contains(v) ? v : View.Overview;
        // Recording the query here stops OnParametersSetAsync, which follows initialisation, from
        // switching to the same tab again.
        _tabQuery = TabQuery;

        // Default categories are created before the first load lists them.
        await Txns.EnsureDefaultCategoriesAsync(Session.HouseholdId);
        _anchor = StartOf(Today);
        await LoadAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A repeat of the same query does nothing. A query that is not a tab name is recorded but
        // leaves the view as it is.
        if (TabQuery == _tabQuery) return;
        _tabQuery = TabQuery;

        // A new ?tab= while the page is open switches to that tab.
        if (Enum.TryParse<View>(TabQuery, true, out var tab) && Tabs.Contains(tab)) await SwitchViewAsync(tab);
    }

    private async Task LoadAsync()
    {
        _categories = await Txns.ListCategoriesAsync(Session.HouseholdId);
        // The Plan tab needs only the year grid; the summary and related fields keep whatever an
        // earlier load left there.
        if (_view == View.Plan)
        {
            _plan = await Budgets.GetYearAsync(Session.HouseholdId, _planAnchor, _yearStart);
            return;
        }

        _summary = await Budgets.GetAsync(Session.HouseholdId, _period, _anchor, CancellationToken.None, _yearStart);

        // History covers twelve earlier months or six earlier years, matching the number of past
        // entries in PeriodOptions.
        var count = _period == BudgetPeriod.Monthly ? 12 : 6;
        _previous = await Budgets.GetPreviousPeriodsAsync(Session.HouseholdId, _period, _anchor, count, CancellationToken.None, _yearStart);

        _plan = _period == BudgetPeriod.Monthly
            ? await Budgets.GetYearAsync(Session.HouseholdId, _anchor, _yearStart)
            : null;
        // Runs after the summary because it depends on whether that period is current.
        _commitments = await CommitmentsAsync(_summary);

        var scheduled = await Scheduled.ListAsync(Session.HouseholdId);
        _committed = BudgetAdvice.Committed(scheduled, _summary.To);
        // Subscriptions are fetched only for the current period; Left and the Subtitle advice use
        // them.
        _subscriptions = _summary.IsCurrent ? await Subscriptions.GetAsync(Session.HouseholdId) : null;
    }

    private void OpenPlanCell((BudgetPlanRow Row, int Index) at)
    {
        var (row, i) = at;
        // Own holds the row's own figure for each month, apart from its sub-categories.
        var cell = row.Own[i];

        // A parent's own share is the one figure it does not contain; its
        // sub-categories have their own rows. Call it that rather than "Other".
        var name = row.HasChildren ? "Other " + row.Name.ToLowerInvariant() : row.Name;

        // A parent row such as Food with sub-categories gets the title "Other food". Income rows
        // get the income note and the others get NoteFor.
        _cell = new CellEdit(row.CategoryId, name, cell.Month, cell,
            row.IsIncome ? IncomeNoteFor(row.HasChildren, row.Name) : NoteFor(row.HasChildren, row.Name, cell),
            row.IsIncome);
    }

    private void OpenTrackCell(BudgetLine line)
    {
        // Editing from a tracking line is only offered for Monthly periods and for lines tied to a
        // category.
        if (line.CategoryId is not { } id || _period != BudgetPeriod.Monthly) return;

        // A line edits the matching category row's cell for the month on show.
        var row = _plan?.Rows.FirstOrDefault(r => r.CategoryId == id);
        // This is -1 when there is no plan or the anchor month is not in the plan's months. The
        // cell is then built from the line's own limit, marked as Standing.
        var i = _plan is null ? -1 : _plan.Months.ToList().IndexOf(_anchor);
        var cell = row is not null && i >= 0
            ? row.Own[i]
            : new BudgetCell(_anchor, line.OwnLimit, BudgetCellSource.Standing, 0);
        var parentShare = line.Name.StartsWith("Other ", StringComparison.Ordinal) && (row?.HasChildren ?? false);
        _cell = new CellEdit(id, line.Name, _anchor, cell,
            NoteFor(parentShare || (row?.HasChildren ?? false), row?.Name ?? line.Name, cell), false);
    }

    /// <summary>
    /// Loan schedule and premium cells get their own note whatever parentShare is; otherwise only a
    /// parent's own share gets a note.
    /// </summary>
    private static string? NoteFor(bool parentShare, string parentName, BudgetCell cell)
    {
        // An auto figure names its own source: the loan, or each policy's due date.
        if (cell.Source == BudgetCellSource.Schedule) return "This is the instalment from your loan's schedule. A figure typed here takes its place.";
        if (cell.Source == BudgetCellSource.Premium) return "These are the premiums your policies fall due for this month, from each policy's next due date and frequency. A figure typed here takes its place.";

        return parentShare ? $"Spending filed under {parentName} itself, outside its sub-categories. The sub-categories have their own budgets." : null;
    }

    private static string? IncomeNoteFor(bool parentShare, string parentName) =>
        parentShare
            ? $"Income filed under {parentName} itself, outside its sub-categories."
            : "What you expect to come in. It is not counted against the budget; the plan sets it beside your spending.";

    /// <summary>
    /// Closing the editor before reloading means the page re-renders with the saved figure.
    /// </summary>
    private async Task CellSavedAsync()
    {
        _cell = null;
        await LoadAsync();
    }

    private void EditCategoryFromRow(BudgetPlanRow row) => EditCategory(row.CategoryId);

    /// <summary>
    /// A null id, or an id not among the loaded categories, leaves no category open for editing.
    /// </summary>
    private void EditCategory(Guid? id)
    {
        _categoryEdit = id is { } cid ? _categories.FirstOrDefault(c => c.Id == cid) : null;
    }

    private async Task CategorySavedAsync()
    {
        _categoryEdit = null;
        await LoadAsync();
    }

    /// <summary>
    /// Category ids of the expanded tracking lines and plan rows.
    /// </summary>
    private readonly HashSet<Guid> _openLines = [];
    private readonly HashSet<Guid> _openPlanRows = [];

    private void ToggleLine(BudgetLine line)
    {
        if (line.CategoryId is not { } id) return;
        // Remove returns false when the id was not there, so the same call both opens and closes a
        // line.
        if (!_openLines.Remove(id)) _openLines.Add(id);
    }

    // Renaming an auto subscription, from the Subscriptions tab.
    private DetectedSubscription? _renaming;

    private SubscriptionsPanel? _subscriptionsPanel;

    private async Task RenamedAsync()
    {
        _renaming = null;

        // The tab this is sitting on is the part that lists them; the budget's own
        // overview needs the committed figures again too.
        if (_subscriptionsPanel is not null) await _subscriptionsPanel.ReloadAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Tabs follow the enum's order; Property is left out until the forecast has shown something.
    /// </summary>
    private IEnumerable<View> Tabs => Enum.GetValues<View>()
        .Where(v => v != View.Property || _hasForecast);

    private static string TabLabel(View view) => view == View.Property ? "Property & loans" : view.ToString();

    /// <summary>
    /// One group's spend against its limit, with a bar that turns over-budget past it.
    /// </summary>
    private RenderFragment NecessityStat(string label, string css, NecessityTotals totals) => builder =>
    {
        // Over only when a limit exists. Fill is not capped, so 1200 spent of 1000 gives a width
        // of 120%.
        var over = totals.Limit > 0 && totals.Spent > totals.Limit;
        var fill = totals.Limit > 0 ? (double)(totals.Spent / totals.Limit) : 0;

        // The sequence numbers are fixed constants, as Blazor's render tree diffing expects.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card bud-stat bud-stat--" + css);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "section-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bud-stat__row");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "bud-stat__figure");
        builder.AddContent(9, Money.Inr0(totals.Spent));
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "bud-stat__of");
        builder.AddContent(12, "of ");
        builder.AddContent(13, Money.Inr0(totals.Limit));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "bar");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "bar__fill bud-stat__fill " + (over ? "bar__fill--over" : ""));
        builder.AddAttribute(18, "style", "width:" + Pct(fill));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private string HistLabel(BudgetPeriodResult p) => _period == BudgetPeriod.Yearly ? YearLabel(p.From) : p.From.ToString("MMM");

    /// <summary>
    /// A bar never drops below 4% so it stays visible: progress 0.25 gives 25%, 1.3 is capped at
    /// 100%, and a period with no limit shows 4%.
    /// </summary>
    private static string HistHeight(BudgetPeriodResult p) =>
        (p.HasLimit ? Math.Clamp(p.Progress * 100, 4, 100) : 4).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private static string HistClass(BudgetPeriodResult p)
    {
        if (!p.HasLimit) return "bud-hist__bar--none";
        if (p.IsOver) return "bud-hist__bar--over";
        // A bar that is not over turns to the near style from 90% of the limit.
        return p.Progress >= 0.9 ? "bud-hist__bar--near" : "";
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal point in CSS: 0.456 becomes "45.6%".
    /// </summary>
    private static string Pct(double progress) =>
        (progress * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Everything the cell editor needs. Income is false for the tracking tab, which edits only
    /// spending lines.
    /// </summary>
    private sealed record CellEdit(Guid CategoryId, string Name, DateOnly Month, BudgetCell Cell, string? Note, bool Income = false);
}
