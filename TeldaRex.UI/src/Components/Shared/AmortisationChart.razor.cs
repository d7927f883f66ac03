/*
 * Draws a loan schedule as an inline SVG chart with one stacked bar per period, a polyline of
 * closing balances, an optional dashed marker for today, and a legend showing the first and last
 * period dates. BuildRenderTree works out two scale maxima and a slot width of 100 divided by the
 * period count. It lays out every shape in a 100 by 44 viewBox whose baseline is y 40, leaving 34
 * units of usable height. BalancePoints uses the same slot width, so each balance point sits at
 * the centre of its bar. The style block is emitted in both branches.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TeldaRex.Domain.Loans;

namespace TeldaRex.App.Components.Shared;

public class AmortisationChart : ComponentBase
{
    /// <summary>
    /// Order matters: index 0 is drawn at the left, and the legend reads the first and last entries
    /// as the date span.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<LoanPeriod> Periods { get; set; } = [];
    /// <summary>
    /// When this is null, or when every period's To falls before it, no today marker is drawn.
    /// </summary>
    [Parameter] public DateOnly? Today { get; set; }

    private const string Styles = """
        <style>
            .amort__svg { width:100%; height:180px; display:block; }
            .amort__principal { fill: var(--primary); opacity:.55; }
            .amort__principal--actual { opacity:1; }
            .amort__interest { fill: var(--chart-accent, #3b82f6); opacity:.45; }
            .amort__interest--actual { opacity:.9; }
            .amort__balance { stroke: var(--text-strong); stroke-width:.6; vector-effect:non-scaling-stroke; opacity:.8; }
            .amort__today { stroke: var(--warn, #f59e0b); stroke-width:.4; stroke-dasharray:1 1; vector-effect:non-scaling-stroke; }
            .amort__legend { display:flex; gap:14px; flex-wrap:wrap; font-size:.78rem; color:var(--text-muted); margin-top:6px; align-items:center; }
            .amort__swatch { display:inline-block; width:10px; height:10px; border-radius:2px; margin-right:4px; vertical-align:middle; }
            .amort__swatch--principal { background: var(--primary); }
            .amort__swatch--interest { background: var(--chart-accent, #3b82f6); }
            .amort__swatch--balance { background: var(--text-strong); height:2px; }
            .amort__span { margin-left:auto; font-family:var(--font-mono); }
        </style>
        """;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Periods.Count == 0)
        {
            // With no periods there is nothing to scale against, so only this message and the
            // styles are rendered.
            builder.AddMarkupContent(0, "<p class=\"empty\">The chart appears once something is disbursed.</p>");
        }
        else
        {
            var count = Periods.Count;
            // The tallest stacked bar is floored at 1 so the divisions below never divide by zero;
            // e.g. with a peak of 20000, a period with 5000 interest gets an interest bar 5000 /
            // 20000 × 34 = 8.5 units tall.
            var maxBar = Math.Max(1m, Periods.Max(p => p.Interest + p.Principal + p.Prepaid));
            // Each period contributes the larger of opening-plus-disbursed and closing, so the
            // closing-balance line stays inside the 34-unit band; the result is also floored at 1.
            var maxBal = Math.Max(1m, Periods.Max(p => Math.Max(p.Opening + p.Disbursed, p.Closing)));
            var w = 100m / count;
            // Bars fill their whole slot but are never narrower than 0.2 units; with 1000 periods
            // w is 0.1, so bars overlap rather than vanish.
            var barWidth = F(Math.Max(w, 0.2m));

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "amort");

            builder.OpenElement(3, "svg");
            builder.AddAttribute(4, "viewBox", "0 0 100 44");
            builder.AddAttribute(5, "preserveAspectRatio", "none");
            builder.AddAttribute(6, "class", "amort__svg");
            builder.AddAttribute(7, "role", "img");
            builder.AddAttribute(8, "aria-label", "Principal and interest over the life of the loan");

            for (var i = 0; i < count; i++)
            {
                var period = Periods[i];
                var x = F(i * w);
                var interestHeight = (double)(period.Interest / maxBar * 34m);
                var principalHeight = (double)((period.Principal + period.Prepaid) / maxBar * 34m);
                // Actual periods get the fuller-opacity modifier classes, and every other status
                // keeps the faded default.
                var actual = period.Status == LoanEventStatus.Actual;

                builder.OpenElement(9, "rect");
                builder.AddAttribute(10, "x", x);
                // Interest sits on the baseline and principal plus prepaid is stacked on top, so
                // this rect's bottom edge meets the interest top at 40 − interestHeight.
                builder.AddAttribute(11, "y", F(40d - interestHeight - principalHeight));
                builder.AddAttribute(12, "width", barWidth);
                builder.AddAttribute(13, "height", F(principalHeight));
                builder.AddAttribute(14, "class", "amort__principal " + (actual ? "amort__principal--actual" : ""));
                builder.CloseElement();

                builder.AddMarkupContent(15, " ");

                builder.OpenElement(16, "rect");
                builder.AddAttribute(17, "x", x);
                builder.AddAttribute(18, "y", F(40d - interestHeight));
                builder.AddAttribute(19, "width", barWidth);
                builder.AddAttribute(20, "height", F(interestHeight));
                builder.AddAttribute(21, "class", "amort__interest " + (actual ? "amort__interest--actual" : ""));
                builder.CloseElement();
            }

            builder.OpenElement(22, "polyline");
            builder.AddAttribute(23, "class", "amort__balance");
            builder.AddAttribute(24, "fill", "none");
            builder.AddAttribute(25, "points", BalancePoints(maxBal, w));
            builder.CloseElement();

            // FindIndex picks the first period whose To is on or after today, or returns −1 when
            // none qualifies.
            var todayIndex = Today is { } today
                ? Periods.ToList().FindIndex(p => p.To >= today)
                : -1;

            if (todayIndex >= 0)
            {
                // The marker sits at the left edge of that period's slot, not its centre; e.g.
                // index 3 with w 25 gives x 75.
                var todayX = F(todayIndex * w);
                builder.OpenElement(26, "line");
                builder.AddAttribute(27, "class", "amort__today");
                builder.AddAttribute(28, "x1", todayX);
                builder.AddAttribute(29, "x2", todayX);
                builder.AddAttribute(30, "y1", "2");
                builder.AddAttribute(31, "y2", "42");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.AddMarkupContent(32, " ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "amort__legend");
            builder.AddMarkupContent(35, "<span><i class=\"amort__swatch amort__swatch--principal\"></i> Principal</span> ");
            builder.AddMarkupContent(36, "<span><i class=\"amort__swatch amort__swatch--interest\"></i> Interest</span> ");
            builder.AddMarkupContent(37, "<span><i class=\"amort__swatch amort__swatch--balance\"></i> Balance</span> ");

            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "amort__span");
            // These dates use the current culture, unlike the invariant numbers written into the
            // SVG.
            builder.AddContent(40, Periods[0].To.ToString("MMM yy"));
            builder.AddMarkupContent(41, " → ");
            builder.AddContent(42, Periods[count - 1].To.ToString("MMM yy"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(43, Styles);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, which SVG attribute values need, and
    /// the format trims values such as 33.33333 to 33.333.
    /// </summary>
    private static string F(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string F(double v)  => v.ToString("0.###", CultureInfo.InvariantCulture);

    private string BalancePoints(decimal maxBal, decimal w)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < Periods.Count; i++)
        {
            // Example: a closing balance of 50000 with maxBal 100000 gives y 40 − 17 = 23, and
            // index 1 with w 25 puts x at 37.5, the centre of slot 1.
            var y = 40 - (Periods[i].Closing / maxBal * 34m);
            sb.Append(F(i * w + w / 2)).Append(',').Append(F(y)).Append(' ');
        }
        return sb.ToString().TrimEnd();
    }
}
