/*
 * Backs a Blazor month calendar that shows daily cashflow for the session's household. It lets the
 * user tap a day to list that day's transactions, or press and drag across days to pick a range.
 * LoadAsync fetches the month's cashflow and the earliest pending scheduled item, clears any
 * selection or range, and rebuilds the grid. BeginDrag, Extend and EndDrag share the pressed,
 * dragged, anchor and end fields. While a drag is live, Range reports it in place of the committed
 * _range, and OpenDay swallows the click that follows a drag.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Application.Transactions;

namespace TeldaRex.App.Components.Pages;

public partial class Calendar : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ITransactionService Txns { get; set; } = null!;
    [Inject] private IScheduledTransactionService Scheduled { get; set; } = null!;
    [Inject] private SpendingAnalyzer Spending { get; set; } = null!;

    private DateOnly _month = FirstOfMonth(DateOnly.FromDateTime(DateTime.Today));
    private decimal _income, _expense;
    private readonly Dictionary<DateOnly, DayCashflow> _cash = new();
    private List<DateOnly?> _cells = [];
    private DateOnly? _selected;
    private IReadOnlyList<TransactionListItem> _dayTxns = Array.Empty<TransactionListItem>();
    private ScheduledTransactionDto? _nextScheduled;
    private (DateOnly From, DateOnly To)? _range;
    private int? _rangeTxnCount;
    private DateOnly? _dragAnchor, _dragEnd;
    private bool _pressed, _dragged;

    // Skips the re-render when the pointer moves without changing the drag.
    private bool _render = true;

    /// <summary>
    /// Returns the flag and resets it to true, so a false set by Extend suppresses exactly one
    /// render.
    /// </summary>
    protected override bool ShouldRender()
    {
        var render = _render;
        _render = true;
        return render;
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private bool _isCurrentMonth => _month == FirstOfMonth(Today);

    // Expose the drag-in-progress as the active range.
    private (DateOnly From, DateOnly To)? Range =>
        _pressed && _dragged && _dragAnchor is { } a && _dragEnd is { } b
            ? (a <= b ? (a, b) : (b, a))
            : _range;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var first = _month;
        // Adding a month and stepping back one day gives the month's last day, for example the
        // 30th for a 30-day month.
        var last = _month.AddMonths(1).AddDays(-1);

        _cash.Clear();
        // Days missing from the result get no entry, and RangeSummary then counts them as zero.
        foreach (var day in await Spending.GetDailyCashflowAsync(Session.HouseholdId, first, last))
            _cash[day.Date] = day;
        _income = _cash.Values.Sum(d => d.Income);
        _expense = _cash.Values.Sum(d => d.Expense);

        // A failed scheduled lookup is swallowed, so the calendar still loads without a next-due
        // item.
        try
        {
            var sched = await Scheduled.ListAsync(Session.HouseholdId);
            _nextScheduled = sched
                .Where(s => s.IsPending && s.DueDate >= Today)
                .OrderBy(s => s.DueDate)
                .FirstOrDefault();
        }
        catch { _nextScheduled = null; }

        _selected = null;
        _dayTxns = Array.Empty<TransactionListItem>();
        _range = null;
        _rangeTxnCount = null;

        BuildCells(last);
        // Clears drag state so a press begun before changing month cannot carry into the new grid.
        CancelDrag();
    }

    private void BuildCells(DateOnly last)
    {
        _cells = [];
        // For example, a Sunday first (DayOfWeek 0) gives (0+6)%7 = 6 blanks, and a Monday first
        // gives none.
        var leading = ((int)_month.DayOfWeek + 6) % 7; // Monday-first grid
        for (var i = 0; i < leading; i++) _cells.Add(null);
        // One cell per date, then blanks pad to whole weeks: 6 leading blanks plus 31 days is 37,
        // padded to 42.
        for (var d = _month; d <= last; d = d.AddDays(1)) _cells.Add(d);
        while (_cells.Count % 7 != 0) _cells.Add(null);
    }

    private async Task ShiftAsync(int months)
    {
        _month = _month.AddMonths(months);
        await LoadAsync();
    }

    private async Task GoTodayAsync()
    {
        _month = FirstOfMonth(Today);
        await LoadAsync();
    }

    private async Task OpenDay(DateOnly day)
    {
        // EndDrag leaves _dragged true, so the click raised on release resets it here instead of
        // opening a day.
        if (_dragged) { _dragged = false; return; } // the click ended a drag, not a tap
        _range = null;
        _rangeTxnCount = null;
        // Tapping the already selected day deselects it.
        if (_selected == day) { _selected = null; _dayTxns = Array.Empty<TransactionListItem>(); return; }
        _selected = day;
        // From and to are both the tapped day, and at most 500 items are requested.
        _dayTxns = await Txns.ListAsync(Session.HouseholdId, null, null, 500, day, day);
    }

    private void BeginDrag(DateOnly day)
    {
        _pressed = true;
        _dragged = false;
        _dragAnchor = _dragEnd = day;
    }

    private void Extend(DateOnly day)
    {
        // Without a press, or on the same cell, nothing changes and the next render is skipped.
        if (!_pressed || day == _dragEnd) { _render = false; return; }
        _dragEnd = day;
        _dragged = true;
    }

    private async Task EndDrag()
    {
        _pressed = false;
        if (_dragged && _dragAnchor is { } a && _dragEnd is { } b)
        {
            // Dragging back from the 20th to the 12th yields (12th, 20th).
            var normalized = a <= b ? (a, b) : (b, a);
            _range = normalized;
            _selected = null;
            _dayTxns = Array.Empty<TransactionListItem>();
            var page = await Txns.ListAsync(Session.HouseholdId, null, null, 500, normalized.Item1, normalized.Item2);
            // The count is the size of the returned page, so it is bounded by the 500 requested.
            _rangeTxnCount = page.Count;
        }
    }

    private void CancelDrag()
    {
        _pressed = _dragged = false;
        _dragAnchor = _dragEnd = null;
    }

    private void GoTo(DateOnly from, DateOnly to)
        => Nav.NavigateTo($"transactions?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");

    /// <summary>
    /// Endpoints get the selected class and days strictly between get the in-range class; a one-day
    /// range has From equal to To.
    /// </summary>
    private string SelClass(DateOnly day) => Range is not { } r ? "" :
        day == r.From || day == r.To ? "cal-cell--sel" :
        day > r.From && day < r.To ? "cal-cell--inrange" : "";

    /// <summary>
    /// For example, the 3rd to the 9th shows "3–9" and To's month, and a range crossing months
    /// shows only To's month.
    /// </summary>
    private static string RangeLabel((DateOnly From, DateOnly To) r) =>
        r.From == r.To ? r.From.ToString("d MMM") : $"{r.From.Day}–{r.To.Day} {r.To:MMM}";

    private string RangeSummary((DateOnly From, DateOnly To) r)
    {
        // Sums come only from _cash, so days outside the loaded month add nothing.
        decimal income = 0, expense = 0;
        for (var d = r.From; d <= r.To; d = d.AddDays(1))
            if (_cash.TryGetValue(d, out var c)) { income += c.Income; expense += c.Expense; }
        var parts = new List<string>();
        if (expense > 0) parts.Add("−" + Money.Compact(expense) + " out");
        if (income > 0) parts.Add("+" + Money.Compact(income) + " in");
        if (parts.Count == 0) parts.Add("no activity");
        var txt = _rangeTxnCount is { } n ? $" · {n} transaction{(n == 1 ? "" : "s")}" : "";
        return "Range: " + string.Join(" · ", parts) + txt;
    }

    private static DateOnly FirstOfMonth(DateOnly d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// Monday-first order, matching the leading-blank offset in BuildCells.
    /// </summary>
    private static readonly string[] Weekdays = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
}
