/*
 * Draws a ring chart and a matching legend from one list of slices. OnParametersSet turns Slices
 * into _shown, which pairs each kept slice with its percentage. BuildRenderTree reads only that
 * list, so the arcs and the legend rows always show the same slices in the same order. Each arc is
 * a separate circle stroked with one dash as long as its percentage, and a running sum places it
 * after the arcs before it. The component writes its own style block, whose class names must match
 * those used in the render tree.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// A ring of slices with a figure in its hole, and a legend of the same slices beside it. Each arc
/// is its slice's share of the positive values; slices of zero or less are left out of both.
/// </summary>
public class DonutChart : ComponentBase
{
    /// <summary>
    /// This list is read twice in OnParametersSet, once for the total and once for the kept slices.
    /// Its order sets both the order of the arcs round the ring and the order of the legend rows.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<Slice> Slices { get; set; } = [];
    /// <summary>
    /// Both centre strings are shown as given in the hole. They are also joined with a space into
    /// the svg's aria-label, so if both are left empty the label is a single space.
    /// </summary>
    [Parameter] public string CenterValue { get; set; } = "";
    [Parameter] public string CenterLabel { get; set; } = "";

    /// <summary>Color is any CSS colour, a var(--…) included; Icon is an <see cref="Icon"/> name.</summary>
    public sealed record Slice(string Label, decimal Value, string Color, string? Icon = null);

    /// <summary>
    /// This list is rebuilt on every parameter set, before each render. It keeps the order of
    /// Slices, and each Pct lies between 0 and 100, with the list summing to about 100.
    /// </summary>
    private List<(Slice Slice, double Pct)> _shown = [];

    protected override void OnParametersSet()
    {
        // Only positive values are summed, so 30, 10 and -5 give 40. Decimal addition throws
        // OverflowException if the sum passes decimal's range.
        var total = Slices.Where(s => s.Value > 0).Sum(s => s.Value);
        // In the example, 30 becomes 75 and 10 becomes 25, and -5 is dropped. This filter repeats
        // the one above, so the division runs only when total is positive. With no positive slice
        // the list is empty, and the ring shows just its track.
        _shown = [.. Slices.Where(s => s.Value > 0).Select(s => (s, (double)(s.Value / total) * 100))];
    }

    /// <summary>
    /// Writes SVG and CSS numbers with a dot and at most three decimals, whatever the current
    /// culture. For example, 33.33333 becomes "33.333" and 25 becomes "25".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dchart");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dchart__ring");
        builder.OpenElement(4, "svg");
        // The circles are centred at 21,21 with radius 15.915, and the style block gives them a
        // stroke width of 5. This keeps the ring inside the 42-unit box: 15.915 + 2.5 ≈ 18.4 < 21.
        builder.AddAttribute(5, "viewBox", "0 0 42 42");
        builder.AddAttribute(6, "class", "dchart__svg");
        builder.AddAttribute(7, "role", "img");
        builder.AddAttribute(8, "aria-label", CenterLabel + " " + CenterValue);
        // A radius of 15.915 makes the circumference 100, so a dash reads as a percentage; the
        // offset of 25 starts the first arc at twelve o'clock and each next one where the last ended.
        builder.AddMarkupContent(9, "<circle class=\"dchart__track\" cx=\"21\" cy=\"21\" r=\"15.915\"></circle>");
        // Holds the share already taken by earlier arcs, in percentage points. It is added to only
        // after an arc is drawn, so each offset counts just the slices before it.
        var before = 0d;
        foreach (var (slice, pct) in _shown)
        {
            builder.OpenElement(10, "circle");
            builder.AddAttribute(11, "class", "dchart__arc");
            builder.AddAttribute(12, "cx", "21");
            builder.AddAttribute(13, "cy", "21");
            builder.AddAttribute(14, "r", "15.915");
            builder.AddAttribute(15, "style", "stroke:" + slice.Color);
            // Draws one dash of pct followed by a gap for the rest of the 100-unit circumference,
            // so each circle shows a single arc, e.g. "75 25".
            builder.AddAttribute(16, "stroke-dasharray", F(pct) + " " + F(100 - pct));
            // With shares 75 and 25, the first arc gets offset 25 and the second gets 25 - 75 =
            // -50. That moves the second dash on by 75, so it starts where the first stops.
            builder.AddAttribute(17, "stroke-dashoffset", F(25 - before));
            builder.OpenElement(18, "title");
            builder.AddContent(19, $"{slice.Label}: {Money.Compact(slice.Value)}");
            builder.CloseElement();
            builder.CloseElement();
            before += pct;
        }
        builder.CloseElement();
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dchart__center");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "dchart__cnum num");
        builder.AddContent(24, CenterValue);
        builder.CloseElement();
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "dchart__clabel");
        builder.AddContent(27, CenterLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "dchart__list");
        // Uses the same list as the ring, so legend row n and arc n always describe the same
        // slice.
        foreach (var (slice, pct) in _shown)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "dchart__row");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "dchart__glyph");
            // With an icon the tile is a tint of the colour and the glyph the colour itself; without
            // one the tile is a plain swatch.
            builder.AddAttribute(34, "style", slice.Icon is null ? "background:" + slice.Color
                : $"color:{slice.Color}; background:color-mix(in srgb, {slice.Color} 16%, transparent)");
            // Icon strokes with currentColor, so the color set on this tile above is what tints
            // the glyph.
            if (slice.Icon is not null)
            {
                builder.OpenComponent<Icon>(35);
                builder.AddComponentParameter(36, "Name", slice.Icon);
                builder.AddComponentParameter(37, "Size", 14d);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "dchart__name");
            builder.AddContent(40, slice.Label);
            builder.CloseElement();
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "dchart__pct num");
            // Rounds to whole percents for display. Three equal slices each read 33% here, while
            // their arcs and meters use 33.333.
            builder.AddContent(43, pct.ToString("0", CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "dchart__val num");
            builder.AddContent(46, Money.Compact(slice.Value));
            builder.CloseElement();
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "dchart__meter");
            builder.OpenElement(49, "i");
            builder.AddAttribute(50, "style", $"width:{F(pct)}%; background:{slice.Color}");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // This block is emitted on every render of every instance, after the chart's root element.
        // .dchart__meter spans grid column 2 to the end, so in each four-column row the meter
        // drops to a line of its own. It sits under the name, percent and value, not under the
        // glyph tile.
        builder.AddMarkupContent(51, "<style>\r\n" +
            "    .dchart { display:flex; flex-wrap:wrap; align-items:center; gap:20px; }\r\n" +
            "    .dchart__ring { position:relative; width:150px; height:150px; flex-shrink:0; }\r\n" +
            "    .dchart__svg { width:100%; height:100%; display:block; }\r\n" +
            "    .dchart__track, .dchart__arc { fill:none; stroke-width:5; }\r\n" +
            "    .dchart__track { stroke:color-mix(in srgb, var(--text-muted) 20%, transparent); }\r\n" +
            "    .dchart__center { position:absolute; inset:0; display:flex; flex-direction:column; align-items:center; justify-content:center; gap:1px; }\r\n" +
            "    .dchart__cnum { font-family:var(--font-mono); font-weight:800; font-size:1.05rem; color:var(--text-strong); }\r\n" +
            "    .dchart__clabel { font-size:0.55rem; letter-spacing:0.12em; text-transform:uppercase; color:var(--text-muted); }\r\n" +
            "    .dchart__list { flex:1; min-width:200px; display:flex; flex-direction:column; gap:8px; }\r\n" +
            "    .dchart__row { display:grid; grid-template-columns:auto minmax(0, 1fr) auto auto; column-gap:10px; row-gap:4px; align-items:center; }\r\n" +
            "    .dchart__glyph { width:1.6rem; height:1.6rem; border-radius:7px; display:grid; place-items:center; }\r\n" +
            "    .dchart__name { font-size:var(--step-sm); color:var(--text); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n" +
            "    .dchart__pct { font-size:var(--step-sm); color:var(--text-muted); min-width:2.5rem; text-align:right; }\r\n" +
            "    .dchart__val { font-size:var(--step-sm); color:var(--text-strong); text-align:right; }\r\n" +
            "    .dchart__meter { grid-column:2 / -1; height:4px; border-radius:99px; overflow:hidden; background:color-mix(in srgb, var(--text-muted) 15%, transparent); }\r\n" +
            "    .dchart__meter i { display:block; height:100%; border-radius:inherit; }\r\n" +
            "</style>");
    }
}
