namespace TeldaRex.App.Components.Shared;

using System.Linq;
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Budgeting;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

public partial class BudgetPlanGrid : ComponentBase
{
    [Parameter, EditorRequired] public BudgetPlanYear Plan { get; set; } = default!;
    [Parameter] public EventCallback<(BudgetPlanRow Row, int Month)> OnCell { get; set; }
    [Parameter] public EventCallback<BudgetPlanRow> OnEditCategory { get; set; }

    // The rows the user opens are kept by the page, so moving between the years does not shut what was open.
    [Parameter, EditorRequired] public HashSet<Guid> OpenRows { get; set; } = new();
    private bool _showEmpty, _showEmptyIncome;

    private IEnumerable<BudgetPlanRow> Parents => Plan.IncomeRows.Concat(Plan.Rows).Where(r => r is { ParentId: null, HasChildren: true });
    /// <summary>
    /// Needs at least one parent, otherwise an empty set would count as all open and the button
    /// would read "Collapse all".
    /// </summary>
    private bool _allOpen => Parents.Any() && Parents.All(r => OpenRows.Contains(r.CategoryId));
    private bool IsOpen(Guid id) => OpenRows.Contains(id);
    /// <summary>
    /// Remove returns false when the id was absent, so one call both closes and opens.
    /// </summary>
    private void Toggle(Guid id) { if (!OpenRows.Remove(id)) OpenRows.Add(id); }
    private void ToggleAll()
    {
        // Worked out before Clear, since clearing changes what _allOpen returns.
        var open = !_allOpen;
        OpenRows.Clear();
        if (open) OpenRows.UnionWith(Parents.Select(r => r.CategoryId));
    }

    // Top-level categories with nothing planned this year can be hidden behind a "Show n more" row.
    private int EmptyCount => Plan.Rows.Count(r => r.ParentId == null && r.YearTotal == 0);
    private int EmptyIncomeCount => Plan.IncomeRows.Count(r => r.ParentId == null && r.YearTotal == 0);
    private IEnumerable<BudgetPlanRow> VisibleOf(IReadOnlyList<BudgetPlanRow> rows, bool hideEmpty)
    {
        // Categories with something planned come first, then by name within each group.
        foreach (var top in rows.Where(r => r.ParentId == null).OrderByDescending(r => r.YearTotal > 0).ThenBy(r => r.Name))
        {
            if (hideEmpty && top.YearTotal == 0) continue;
            yield return top;
            if (!IsOpen(top.CategoryId)) continue;
            foreach (var child in rows.Where(r => r.ParentId == top.CategoryId).OrderByDescending(r => r.YearTotal > 0).ThenBy(r => r.Name)) yield return child;
        }
    }

    // The parent's own amounts, shown as "Other …" under its last sub-category while it is open.
    private BudgetPlanRow? OtherAfter(BudgetPlanRow row, IReadOnlyList<BudgetPlanRow> all)
    {
        var parent = row.ParentId is { } parentId ? all.First(r => r.CategoryId == parentId) : row;
        if (!parent.HasChildren || !IsOpen(parent.CategoryId)) return null;
        // Must sort the same way VisibleOf does, or the "Other" row would land under a child that
        // is not the one shown last.
        var last = all.Where(r => r.ParentId == parent.CategoryId).OrderByDescending(r => r.YearTotal > 0).ThenBy(r => r.Name).LastOrDefault();
        return last?.CategoryId == row.CategoryId ? parent : null;
    }

    // On a narrow screen only the focus month shows (with the two after it when there is room). It starts
    // at the current month and is moved with the stepper above the table.
    private int Focus => Math.Clamp(_focus ?? Math.Max(0, Plan.Months.ToList().FindIndex(IsNow)), 0, Plan.Months.Count - 1);
    private string Col(int month)
    {
        // Starting no later than three from the end keeps three months in the near window; with 12
        // months and focus 11, start is 9, so months 9–11 show.
        int start = Math.Min(Focus, Plan.Months.Count - 3);
        string near = month >= start && month < start + 3 ? " bplan__mcol--near" : "";
        return month != Focus ? "bplan__mcol" + near : "bplan__mcol bplan__mcol--focus" + near;
    }
    // Set by the stepper; until then the focus follows the current month.
    private int? _focus;

    private static bool IsNow(DateOnly month)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        return month.Year == today.Year && month.Month == today.Month;
    }

    private static string CellClass(BudgetPlanRow row, BudgetCell cell) => cell.Source switch
    {
        BudgetCellSource.Exception => "bplan__cell--exception",
        BudgetCellSource.Schedule => "bplan__cell--schedule",
        BudgetCellSource.Premium => "bplan__cell--schedule bplan__cell--premium",
        BudgetCellSource.None => "bplan__cell--none",
        _ => ""
    };
    /// <summary>
    /// Zero shows as a dash so empty months read as blank rather than as figures.
    /// </summary>
    private static string Figure(decimal amount) => amount == 0 ? "–" : Money.Plain0(amount);
    private static string Signed(decimal amount) => amount < 0 ? "−" + Money.Plain0(-amount) : Figure(amount);
}
