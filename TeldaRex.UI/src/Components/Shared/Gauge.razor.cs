/*
 * Draws a semicircular progress arc in SVG, with a percentage and label centred over it and two
 * end captions below. OnParametersSet turns Progress into a stroke-dashoffset. The fill path's
 * dash is exactly as long as the arc, so shifting it by the unfilled share hides that part of the
 * stroke. Both dash values are formatted with the invariant culture before rendering.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Semicircular gauge. Path length is approximate, fine for a decorative fill.
/// </summary>
public class Gauge : ComponentBase
{
    /// <summary>
    /// Clamped for the arc but not for the text: 1.2 draws a full arc and shows 120%.
    /// </summary>
    [Parameter] public double Progress { get; set; }   // 0..1
    [Parameter] public string Label { get; set; } = "Progress";
    [Parameter] public string Left { get; set; } = "";
    [Parameter] public string Right { get; set; } = "";

    private const double Arc = 56.55;   // 2π·18 × 0.5
    /// <summary>
    /// Semicircle of radius 18 from (3,21) to (39,21) passing over the top, centred at (21,21) in
    /// the 42×24 viewBox.
    /// </summary>
    private const string ArcPath = "M3 21 A 18 18 0 0 1 39 21";

    private const string Styles =
        "<style>\r\n" +
        "    .gauge { position:relative; }\r\n" +
        "    .gauge__svg { width:100%; height:auto; overflow:visible; }\r\n" +
        "    .gauge__track { fill:none; stroke:var(--border); stroke-width:4.5; stroke-linecap:round; }\r\n" +
        "    .gauge__fill { fill:none; stroke:url(#none); stroke:var(--accent); stroke-width:4.5; stroke-linecap:round;\r\n" +
        "        filter:drop-shadow(0 0 6px rgba(59,130,246,0.5)); transition:stroke-dashoffset var(--transition); }\r\n" +
        "    .gauge__center { position:absolute; left:0; right:0; top:52%; transform:translateY(-50%); text-align:center; }\r\n" +
        "    .gauge__pct { font-family:var(--font-display); font-weight:900; font-size:1.9rem; color:var(--text-strong); }\r\n" +
        "    .gauge__label { font-size:var(--step-xs); color:var(--text-muted); letter-spacing:0.08em; text-transform:uppercase; }\r\n" +
        "    .gauge__ends { display:flex; justify-content:space-between; color:var(--text-muted); font-size:var(--step-xs); margin-top:0.2rem; }\r\n" +
        "</style>";

    /// <summary>
    /// Dash length equal to the arc, formatted once as 56.55; the invariant culture keeps a dot as
    /// the decimal separator, which SVG attribute values need.
    /// </summary>
    private string _len = Arc.ToString("0.##", CultureInfo.InvariantCulture);
    private string _offset = "";

    protected override void OnParametersSet()
    {
        // Example: Progress 0.25 gives an offset of 56.55 × 0.75 = 42.41, hiding three quarters of
        // the stroke so that one quarter is filled.
        var p = Math.Clamp(Progress, 0, 1);
        _offset = (Arc * (1 - p)).ToString("0.##", CultureInfo.InvariantCulture);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "gauge");

        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "viewBox", "0 0 42 24");
        builder.AddAttribute(4, "class", "gauge__svg");
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", Label);
        // The track is fixed markup; only the fill path carries the dash attributes.
        builder.AddMarkupContent(7, $"<path class=\"gauge__track\" d=\"{ArcPath}\"></path>");
        builder.OpenElement(8, "path");
        builder.AddAttribute(9, "class", "gauge__fill");
        builder.AddAttribute(10, "d", ArcPath);
        builder.AddAttribute(11, "stroke-dasharray", _len);
        builder.AddAttribute(12, "stroke-dashoffset", _offset);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "gauge__center");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "gauge__pct num");
        // Rounded to a whole percent, so 0.456 shows 46%.
        builder.AddContent(17, $"{Progress * 100:0}%");
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "gauge__label");
        builder.AddContent(20, Label);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "gauge__ends");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "num");
        builder.AddContent(25, Left);
        builder.CloseElement();
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "num");
        builder.AddContent(28, Right);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(29, Styles);
    }
}
