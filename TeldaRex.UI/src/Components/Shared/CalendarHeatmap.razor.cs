using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Analytics;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

public partial class CalendarHeatmap : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<SpendingDay> Days { get; set; } = Array.Empty<SpendingDay>();

    /// <summary>Weekday gutter rows: only the alternating days are labelled, so the column reads cleanly.</summary>
    private static readonly string[] WeekdayLabels = { "Mon", "", "Wed", "", "Fri", "", "" };

    private List<List<Cell>> _weeks = new();
    private decimal _max = 1m;
    private Cell? _selected;

    protected override void OnParametersSet()
    {
        if (Days.Count == 0)
        {
            _weeks = new();
            return;
        }

        // ToDictionary throws if two SpendingDay entries share a Date, so Days must hold at most
        // one entry per day.
        var byDate = Days.ToDictionary(d => d.Date, d => d.Total);
        _max = Days.Max(d => d.Total);
        // A max of zero or less would make every ratio divide by zero, so 1 stands in; such days
        // still map to band 0.
        if (_max <= 0m) _max = 1m;

        var from = Days.Min(d => d.Date);
        var to = Days.Max(d => d.Date);

        // Pad to whole weeks, starting Monday. A week is seven rows; the column list runs
        // left → right by time, so reading order matches reading time.
        var start = from;
        while (start.DayOfWeek != DayOfWeek.Monday) start = start.AddDays(-1);

        _weeks = new();
        var current = new List<Cell>();
        for (var day = start; day <= to; day = day.AddDays(1))
        {
            current.Add(new Cell(day, byDate.GetValueOrDefault(day)));
            if (day.DayOfWeek == DayOfWeek.Sunday)
            {
                _weeks.Add(current);
                current = new();
            }
        }
        // A range ending before Sunday leaves a short week; null-dated cells fill it so every
        // column has seven rows.
        if (current.Count > 0)
        {
            while (current.Count < 7) current.Add(new Cell(null, 0m));
            _weeks.Add(current);
        }
    }

    private void Select(Cell cell)
    {
        // Tapping the selected day again clears the selection.
        _selected = _selected?.Date == cell.Date ? null : cell;
    }

    private int Level(decimal spend)
    {
        if (spend <= 0m) return 0;
        // Spend is a fraction of the busiest day: with a max of 2000, a day of 1000 gives 0.5 and
        // lands in band 3.
        var r = (double)(spend / _max);
        return r >= 0.75 ? 4 : r >= 0.45 ? 3 : r >= 0.2 ? 2 : 1;
    }

    private string MonthLabel(int weekIndex)
    {
        // Padding cells are never null, only their Date, so only the trailing week can yield a
        // null date here.
        var first = _weeks[weekIndex].FirstOrDefault(c => c != null)?.Date;
        if (first == null) return "";
        if (weekIndex == 0) return first.Value.ToString("MMM");
        var prevMonth = _weeks[weekIndex - 1].FirstOrDefault(c => c != null)?.Date;
        return prevMonth != null && prevMonth.Value.Month != first.Value.Month ? first.Value.ToString("MMM") : "";
    }

    /// <param name="Date">Null pads the partial week at the end of the range.</param>
    private sealed record Cell(DateOnly? Date, decimal Spend);
}
