using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Properties;
using TeldaRex.Application.Budgeting;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// How spending and the budget line moved day by day across a period. With a budget it draws what is
/// left to spend against an even-pace guide; without one it draws the plain pace of spending.
/// </summary>
public partial class BudgetBurndown
{
    private static string KindClass(ForecastKind kind) => kind switch
    {
        ForecastKind.Instalment => "loan",
        ForecastKind.PropertyBill => "bill",
        _ => "builder",
    };

    /// <summary>Daily trend for the budget or category.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<BudgetTrendPoint> Points { get; set; } = Array.Empty<BudgetTrendPoint>();

    /// <summary>Optional guide line for the period.</summary>
    [Parameter]
    public decimal Limit { get; set; }

    /// <summary>Optional period start used for axis alignment.</summary>
    [Parameter]
    public DateOnly? PeriodStart { get; set; }

    /// <summary>Optional period end used for axis alignment.</summary>
    [Parameter]
    public DateOnly? PeriodEnd { get; set; }

    /// <summary>When set, renders a forward-looking "still to pay" pin strip above the axis.</summary>
    [Parameter]
    public IReadOnlyList<ForecastItem> Commitments { get; set; } = Array.Empty<ForecastItem>();

    /// <summary>Set when the period is the live month, so the remaining-balance caption reads naturally.</summary>
    [Parameter]
    public bool IsCurrent { get; set; }

    private DateOnly Start => PeriodStart ?? Points[0].Date;
    private DateOnly End => PeriodEnd ?? Points[^1].Date;

    /// <summary>
    /// With a budget the line shows what is left, floored at zero so overspending rests on the
    /// baseline; without one it shows cumulative spend.
    /// </summary>
    private decimal ValueOf(BudgetTrendPoint p) =>
        Limit > 0 ? Math.Max(0, Limit - p.Cumulative) : p.Cumulative;

    private decimal Ceiling
    {
        get
        {
            if (Limit > 0) return Limit;
            var last = Points.Count > 0 ? Points[^1].Cumulative : 0;
            // When nothing has been spent yet the scale falls back to 1, so Y never divides by
            // zero.
            return last > 0 ? last : 1;
        }
    }

    private decimal[] Ticks => new[] { 0, Ceiling / 2, Ceiling };

    private double X(DateOnly date)
    {
        // Dates outside the period are clamped to its edges; a period of zero or negative length
        // puts every point at x = 0.
        var span = End.DayNumber - Start.DayNumber;
        return span <= 0 ? 0 : 100.0 * Math.Clamp(date.DayNumber - Start.DayNumber, 0, span) / span;
    }

    private double Y(decimal value) =>
        42 - 40 * Math.Clamp((double)(value / Ceiling), 0, 1);

    private string LinePath => string.Join(' ',
        Points.Select(p => $"{F(X(p.Date))},{F(Y(ValueOf(p)))}"));

    private double LastX => X(Points[^1].Date);
    private double LastY => Y(ValueOf(Points[^1]));

    private string? TodayLabel
    {
        get
        {
            if (!IsCurrent || Limit <= 0) return null;
            // This reads the raw cumulative spend, not ValueOf, so an overspend can be reported
            // even though the line stops at zero.
            var left = Limit - Points[^1].Cumulative;
            return left >= 0
                ? $"Today · {Money.Inr0(left)} left"
                : $"Today · {Money.Inr0(-left)} over";
        }
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a dot, which SVG coordinates and CSS
    /// percentages require.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
