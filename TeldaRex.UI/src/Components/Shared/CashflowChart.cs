/*
 * Draws paired income and expense bars for a caller-supplied list of monthly points, followed by
 * totals and a savings rate. OnParametersSet recalculates the two totals and the bar scale each
 * time parameters arrive. BuildRenderTree reads those fields through Height and SavedRate, so it
 * relies on that method having run first. Every bar is sized against the single largest income or
 * expense value across all points. With fewer than two points, only a not-enough-history message
 * and the style block are drawn.
 */
using System;
using System.Linq;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

public class CashflowChart : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// EditorRequired only makes the Razor compiler warn when a caller omits the parameter. The
    /// empty default lets Count, Sum and the Count guard before Max work on an unset list.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter, Microsoft.AspNetCore.Components.EditorRequired]
    public System.Collections.Generic.IReadOnlyList<Point> Points { get; set; } = [];

    public sealed record Point(string Label, decimal Income, decimal Expense);

    /// <summary>
    /// Filled in OnParametersSet. _max starts at 1 so it is never zero as a divisor.
    /// </summary>
    private decimal _max = 1, _in, _out;

    protected override void OnParametersSet()
    {
        _in = Points.Sum(p => p.Income);
        _out = Points.Sum(p => p.Expense);
        // An empty list takes the 1 branch, because Max throws on an empty sequence. The floor of
        // 1 also covers data that is all zero or all negative. For points (40,000 in, 55,000 out)
        // and (60,000 in, 30,000 out), _max is 60,000.
        _max = Points.Count == 0 ? 1 : Math.Max(1, Points.Max(p => Math.Max(p.Income, p.Expense)));
    }

    /// <summary>
    /// Expresses the value as a share of _max, clamped to 0 to 100% and written with a dot decimal.
    /// With _max at 60,000, an expense of 30,000 gives "50%" and a negative value gives "0%".
    /// </summary>
    private string Height(decimal value)
        => (Math.Clamp((double)(value / _max), 0, 1) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The share of income left after expenses, rounded to a whole percent in the current culture.
    /// Income of 100,000 with expenses of 75,000 gives 25%, and expenses above income give a
    /// negative rate. Zero or negative income gives a dash instead of a division.
    /// </summary>
    private string SavedRate => _in <= 0 ? "—" : (((_in - _out) / _in) * 100).ToString("0") + "%";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A single point is treated like none, because the chart and summary need at least two
        // months.
        if (Points.Count < 2) { __builder.AddMarkupContent(0, "<div class=\"empty\" style=\"padding:1.5rem\"><span class=\"empty__spark\">&#8767;</span>\r\n        <p style=\"font-size:var(--step-sm)\">Not enough history yet.</p></div>"); }
        else
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "cashflow");
            __builder.AddMarkupContent(3, "<div class=\"cashflow__legend\"><span><i class=\"cashflow__dot cashflow__dot--in\"></i> Income</span>\r\n            <span><i class=\"cashflow__dot cashflow__dot--out\"></i> Expense</span></div>\r\n        ");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "cashflow__plot");
            __builder.AddAttribute(6, "role", "img");
            __builder.AddAttribute(7, "aria-label", "Income and expense by month");
            // Each point becomes a column with its two bars side by side and its label beneath.
            foreach (var p in Points)
            {
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "cashflow__month");
                __builder.AddAttribute(10, "title", $"{p.Label}: in {Money.Inr0(p.Income)}, out {Money.Inr0(p.Expense)}");
                __builder.OpenElement(11, "div");
                __builder.AddAttribute(12, "class", "cashflow__bars");
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "class", "cashflow__bar cashflow__bar--in");
                __builder.AddAttribute(15, "style", "height:" + Height(p.Income));
                __builder.CloseElement();
                __builder.AddMarkupContent(16, "\r\n                        ");
                __builder.OpenElement(17, "span");
                __builder.AddAttribute(18, "class", "cashflow__bar cashflow__bar--out");
                __builder.AddAttribute(19, "style", "height:" + Height(p.Expense));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\r\n                    ");
                __builder.OpenElement(21, "span");
                __builder.AddAttribute(22, "class", "cashflow__label");
                __builder.AddContent(23, p.Label);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n        ");
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "cashflow__sum");
            __builder.OpenElement(27, "span");
            __builder.OpenElement(28, "em");
            __builder.AddMarkupContent(29, "In · ");
            __builder.AddContent(30, Points.Count);
            __builder.AddContent(31, " mo");
            __builder.CloseElement();
            __builder.OpenElement(32, "b");
            __builder.AddAttribute(33, "class", "num");
            __builder.AddContent(34, Money.Compact(_in));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n            ");
            __builder.OpenElement(36, "span");
            __builder.AddMarkupContent(37, "<em>Out</em>");
            __builder.OpenElement(38, "b");
            __builder.AddAttribute(39, "class", "num");
            __builder.AddContent(40, Money.Compact(_out));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\r\n            ");
            __builder.OpenElement(42, "span");
            __builder.AddMarkupContent(43, "<em>Saved</em>");
            __builder.OpenElement(44, "b");
            // The colour follows the sign of income minus expense rather than SavedRate. As a
            // result, zero income with any expense shows a dash styled as a loss.
            __builder.AddAttribute(45, "class", "num " + (_in - _out >= 0 ? "gain" : "loss"));
            __builder.AddContent(46, SavedRate);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The CSS gives every bar a 2px minimum height, so a 0% bar still shows as a sliver.
        __builder.AddMarkupContent(47, "<style>\r\n    /* The bars keep their own height; a taller card is not a reason to stretch them. */\r\n    .cashflow { display:flex; flex-direction:column; }\r\n    .cashflow__legend { display:flex; gap:1.2rem; font-size:var(--step-xs); color:var(--text-muted); margin-bottom:0.6rem; }\r\n    .cashflow__dot { display:inline-block; width:9px; height:9px; border-radius:3px; margin-right:4px; vertical-align:middle; }\r\n    .cashflow__dot--in, .cashflow__bar--in { background:linear-gradient(180deg, var(--chart-1), color-mix(in srgb, var(--chart-1) 45%, transparent)); }\r\n    .cashflow__dot--out, .cashflow__bar--out { background:linear-gradient(180deg, var(--chart-2), color-mix(in srgb, var(--chart-2) 45%, transparent)); }\r\n    .cashflow__plot { display:flex; align-items:stretch; gap:clamp(2px, calc(0.7vw / var(--zoom, 1)), 8px); height:8.5rem; }\r\n    .cashflow__month { flex:1; min-width:0; display:flex; flex-direction:column; gap:5px; }\r\n    .cashflow__bars { flex:1; display:flex; align-items:flex-end; justify-content:center; gap:2px; min-height:0; }\r\n    .cashflow__bar { flex:1; max-width:12px; min-height:2px; border-radius:4px 4px 1px 1px; transition:height 400ms var(--reveal-ease); }\r\n    .cashflow__sum { display:grid; grid-template-columns:repeat(3, minmax(0, 1fr)); gap:0.6rem; margin-top:0.9rem;\r\n        padding-top:0.75rem; border-top:1px solid var(--border); }\r\n    .cashflow__sum span { display:flex; flex-direction:column; gap:2px; min-width:0; }\r\n    .cashflow__sum em { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; }\r\n    .cashflow__sum b { font-size:var(--step-sm); color:var(--text-strong); white-space:nowrap; }\r\n    .cashflow__label { font-size:var(--step-2xs); color:var(--text-muted); text-align:center; white-space:nowrap; overflow:hidden; }\r\n</style>");
    }
}
