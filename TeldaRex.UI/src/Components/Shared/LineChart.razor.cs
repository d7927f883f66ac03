/*
 * A Blazor component that draws a series of labelled decimal values as an SVG trend line with a
 * gradient fill beneath it and a hover tooltip. OnParametersSet turns the values into coordinate
 * strings and marker positions and caches them in fields, which BuildRenderTree then reads on
 * every render. The hover state is an index into Points. Transparent per-point strips over the
 * plot set it, and it is cleared on mouse leave or when new parameters arrive. With fewer than two
 * points only a notice is rendered, but the style block is emitted either way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The portfolio trend, drawn as one line with a soft fill beneath it. Fills its container;
/// hovering anywhere selects that point and shows a tooltip. "Not enough history yet" until two points.
/// </summary>
public class LineChart : ComponentBase
{
    /// <summary>Chronological points; fewer than two shows the empty notice instead of a chart.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<Point> Points { get; set; } = Array.Empty<Point>();
    /// <summary>How to render the hover value; defaults to a plain number.</summary>
    [Parameter] public Func<decimal, string>? FormatValue { get; set; }

    /// <summary>
    /// Space-separated "x,y" pairs in viewBox units, shared by the polyline and, via _areaPoints,
    /// the polygon.
    /// </summary>
    private string _linePoints = "";
    private string _areaPoints = "";
    /// <summary>
    /// Same points as _linePoints, but with Y converted to a percentage of plot height, so the
    /// hover line, dot and tooltip can be placed with CSS left/top over the stretched SVG.
    /// </summary>
    private (double X, double Y)[] _pts = Array.Empty<(double, double)>();
    /// <summary>
    /// Index into both Points and _pts; it stays valid only because both come from the same Points
    /// and OnParametersSet resets it.
    /// </summary>
    private int? _hover;

    private const string EmptyMarkup =
        "<div class=\"empty\" style=\"padding:1.5rem\"><span class=\"empty__spark\">&#8767;</span>\r\n" +
        "        <p style=\"font-size:var(--step-sm)\">Not enough history yet.</p></div>";

    /// <summary>
    /// The stroke gradient runs left to right and the fill gradient top to bottom, fading to
    /// transparent; the url(#...) references on the polygon and polyline resolve to these ids.
    /// </summary>
    private const string GradientDefs =
        "<defs><linearGradient id=\"ww-line-stroke\" x1=\"0\" x2=\"1\" y1=\"0\" y2=\"0\"><stop offset=\"0%\" stop-color=\"var(--brand-500)\"></stop>\r\n" +
        "                        <stop offset=\"100%\" stop-color=\"var(--gold-600)\"></stop></linearGradient>\r\n" +
        "                    <linearGradient id=\"ww-line-fill\" x1=\"0\" x2=\"0\" y1=\"0\" y2=\"1\"><stop offset=\"0%\" stop-color=\"var(--brand-500)\" stop-opacity=\"0.20\"></stop>\r\n" +
        "                        <stop offset=\"100%\" stop-color=\"var(--brand-500)\" stop-opacity=\"0\"></stop></linearGradient></defs>\r\n" +
        "                ";

    private const string Styles =
        "<style>\r\n" +
        "    /* Fills the height its host gives it (dashboard tiles stretch to their row) but never collapses\r\n" +
        "       below a readable 120px when the host imposes no height of its own. */\r\n" +
        "    .linechart { display:flex; flex-direction:column; flex:1; min-height:0; }\r\n" +
        "    .linechart__plot { position:relative; flex:1; min-height:120px; display:flex; }\r\n" +
        "    .linechart__svg { width:100%; height:100%; min-height:120px; display:block; }\r\n" +
        "    .linechart__axis { display:flex; justify-content:space-between; font-size:var(--step-xs); color:var(--text-muted); margin-top:0.4rem; font-family:var(--font-mono); }\r\n" +
        "\r\n" +
        "    .linechart__hits { position:absolute; inset:0; display:flex; }\r\n" +
        "    .linechart__hit { flex:1 1 0; height:100%; cursor:crosshair; }\r\n" +
        "    .linechart__vline { position:absolute; top:0; bottom:0; width:1px; background:var(--border); transform:translateX(-0.5px); pointer-events:none; }\r\n" +
        "    .linechart__dot { position:absolute; width:9px; height:9px; border-radius:50%; background:var(--accent-2);\r\n" +
        "        box-shadow:0 0 0 3px rgba(76,130,247,0.25); transform:translate(-50%,-50%); pointer-events:none; }\r\n" +
        "    .linechart__tip { position:absolute; top:4px; transform:translateX(-50%); pointer-events:none;\r\n" +
        "        background:var(--surface-solid); border:1px solid var(--border); border-radius:8px; padding:0.3rem 0.6rem;\r\n" +
        "        box-shadow:var(--shadow); white-space:nowrap; display:flex; flex-direction:column; align-items:center; gap:0.05rem; z-index:2; }\r\n" +
        "    .linechart__tipval { color:var(--text-strong); font-weight:700; font-size:var(--step-sm); }\r\n" +
        "    .linechart__tiplbl { color:var(--text-muted); font-size:var(--step-xs); }\r\n" +
        "</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Points.Count < 2)
        {
            builder.AddMarkupContent(0, EmptyMarkup);
        }
        else
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "linechart");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "linechart__plot");
            // The hit strips cover the whole plot, so leaving the plot is the only point where the
            // hover is cleared.
            builder.AddAttribute(5, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hover = null; }));

            builder.OpenElement(6, "svg");
            // A 100-by-40 viewBox stretched with preserveAspectRatio none makes X coordinates
            // double as percentages of the width. Non-scaling-stroke below keeps the line width
            // constant despite the stretch.
            builder.AddAttribute(7, "viewBox", "0 0 100 40");
            builder.AddAttribute(8, "preserveAspectRatio", "none");
            builder.AddAttribute(9, "class", "linechart__svg");
            builder.AddAttribute(10, "role", "img");
            builder.AddAttribute(11, "aria-label", "Trend");
            builder.AddMarkupContent(12, GradientDefs);

            builder.OpenElement(13, "polygon");
            builder.AddAttribute(14, "points", _areaPoints);
            builder.AddAttribute(15, "fill", "url(#ww-line-fill)");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");

            builder.OpenElement(17, "polyline");
            builder.AddAttribute(18, "points", _linePoints);
            builder.AddAttribute(19, "fill", "none");
            builder.AddAttribute(20, "stroke", "url(#ww-line-stroke)");
            builder.AddAttribute(21, "stroke-width", "1.4");
            builder.AddAttribute(22, "stroke-linejoin", "round");
            builder.AddAttribute(23, "stroke-linecap", "round");
            builder.AddAttribute(24, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
            builder.CloseElement(); // svg

            if (_hover is int hovered)
            {
                var marker = _pts[hovered];

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "linechart__vline");
                builder.AddAttribute(27, "style", "left:" + Fmt(marker.X) + "%");
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                ");

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "linechart__dot");
                builder.AddAttribute(31, "style", "left:" + Fmt(marker.X) + "%; top:" + Fmt(marker.Y) + "%");
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n                ");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "linechart__tip");
                // The tooltip is centred on its left edge by translateX(-50%), so clamping to
                // 8..92 keeps it inside the plot; a hovered first point at x=0 puts the tip at
                // left:8% while the dot stays at 0%.
                builder.AddAttribute(35, "style", "left:" + Fmt(Math.Clamp(marker.X, 8.0, 92.0)) + "%");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "linechart__tipval num");
                builder.AddContent(38, Format(Points[hovered].Value));
                builder.CloseElement();
                builder.AddMarkupContent(39, "\r\n                    ");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "linechart__tiplbl");
                builder.AddContent(42, Points[hovered].Label);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "linechart__hits");
            // Strips share the width equally, so strip i covers i/n to (i+1)/n of the width while
            // point i sits at i/(n-1). With three points the strips are 0–33%, 33–67% and 67–100%,
            // and the points lie at 0, 50 and 100.
            for (var i = 0; i < Points.Count; i++)
            {
                // The for-loop variable is shared by all iterations, so without this copy every
                // handler would see the final value Points.Count.
                var idx = i;
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "linechart__hit");
                builder.AddAttribute(47, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hover = idx; }));
                builder.CloseElement();
            }
            builder.CloseElement(); // hits
            builder.CloseElement(); // plot
            builder.AddMarkupContent(48, "\r\n        ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "linechart__axis");
            builder.OpenElement(51, "span");
            // The axis shows only the first and last labels; intermediate labels appear only in
            // the tooltip.
            builder.AddContent(52, Points[0].Label);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n            ");
            builder.OpenElement(54, "span");
            builder.AddContent(55, Points[Points.Count - 1].Label);
            builder.CloseElement();
            builder.CloseElement(); // axis

            builder.CloseElement(); // linechart
        }

        // Emitted outside both branches, so the empty notice also carries the style block.
        builder.AddMarkupContent(56, Styles);
    }

    protected override void OnParametersSet()
    {
        // A new Points list may be shorter than the old one, so a kept index could run past _pts.
        _hover = null;
        if (Points.Count < 2)
        {
            return;
        }

        var min = Points.Min(p => p.Value);
        var max = Points.Max(p => p.Value);
        var range = max - min;
        // When all values are equal, range 1 avoids a division by zero and places every point on
        // the baseline, since each value minus min is 0.
        if (range == 0m)
        {
            range = 1m;
        }

        // For values 100, 150 and 200: min 100, range 100, x = 0, 50, 100 and y = 38, 21, 4.
        // Higher values sit nearer the top because SVG Y grows downward.
        var baselineY = 38.0;
        var amplitude = 34.0; // value span maps into 4..38 in viewBox Y (top..bottom).
        var pts = Points
            .Select((p, i) =>
            {
                var x = (double)i / (Points.Count - 1) * 100.0;
                var y = baselineY - (double)((p.Value - min) / range) * amplitude;
                return (X: x, Y: y);
            })
            .ToList();

        _linePoints = string.Join(' ', pts.Select(c => Fmt(c.X) + "," + Fmt(c.Y)));
        // Adding the two bottom corners closes the line into a shape whose fill reaches the bottom
        // edge.
        _areaPoints = "0,40 " + _linePoints + " 100,40";
        // Worked example: y = 21 becomes 52.5% from the top of the plot.
        _pts = pts.Select(c => (c.X, c.Y / 40.0 * 100.0)).ToArray(); // marker y percent within plot.
    }

    /// <summary>
    /// The caller's formatter wins; otherwise the value gets grouped digits and no decimals in the
    /// invariant culture, e.g. 1234.4 becomes "1,234".
    /// </summary>
    private string Format(decimal v) => (FormatValue ?? (x => x.ToString("N0", CultureInfo.InvariantCulture)))(v);

    /// <summary>
    /// Invariant culture guarantees a dot decimal separator, which SVG points and CSS lengths need.
    /// "0.##" keeps at most two decimals, so 33.3333 gives "33.33" and 50.0 gives "50".
    /// </summary>
    private static string Fmt(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>One chart series value: a chronological label and its value.</summary>
    public sealed record Point(string Label, decimal Value);
}
