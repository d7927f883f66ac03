/*
 * Draws a circular percentage gauge as an SVG: a muted track circle with a coloured arc over it,
 * plus the rounded percent and an optional caption centred on top. The arc length comes from the
 * stroke dash pattern rather than from computed path geometry.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TeldaRex.App.Components.Shared;

public class RingGauge : ComponentBase
{
    [Parameter] public double Percent { get; set; }
    [Parameter] public string Color { get; set; } = "var(--accent)";
    [Parameter] public string? Caption { get; set; }

    /// <summary>
    /// Out-of-range input is held to 0..100, so 130 draws a full ring and -5 an empty one.
    /// </summary>
    private double Clamped => Math.Clamp(Percent, 0, 100);
    /// <summary>
    /// Radius 15.915 gives a circumference of about 100, so the dash pattern reads directly in
    /// percent: 37.5 yields "37.5 62.5", an arc then a gap covering the rest. Invariant culture
    /// keeps the dot decimal separator that SVG expects.
    /// </summary>
    private string Dash => Clamped.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
        + " " + (100 - Clamped).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "rgauge");
        __builder.OpenElement(2, "svg");
        __builder.AddAttribute(3, "viewBox", "0 0 42 42");
        __builder.AddAttribute(4, "class", "rgauge__svg");
        __builder.AddAttribute(5, "role", "img");
        __builder.AddAttribute(6, "aria-label", $"{Math.Round(Clamped)}% used");
        __builder.AddMarkupContent(7, "<circle class=\"rgauge__track\" cx=\"21\" cy=\"21\" r=\"15.915\"></circle>\r\n        ");
        __builder.OpenElement(8, "circle");
        __builder.AddAttribute(9, "class", "rgauge__fill");
        __builder.AddAttribute(10, "cx", "21");
        __builder.AddAttribute(11, "cy", "21");
        __builder.AddAttribute(12, "r", "15.915");
        __builder.AddAttribute(13, "stroke", Color);
        __builder.AddAttribute(14, "stroke-dasharray", Dash);
        // Shifts where the dash pattern starts by a quarter of the roughly 100-unit ring.
        __builder.AddAttribute(15, "stroke-dashoffset", "25");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n    ");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "rgauge__center");
        __builder.OpenElement(19, "span");
        __builder.AddAttribute(20, "class", "rgauge__pct num");
        __builder.AddAttribute(21, "style", "color:" + Color);
        // Math.Round defaults to banker's rounding, so 42.5 shows 42, matching the aria-label.
        __builder.AddContent(22, Math.Round(Clamped));
        __builder.AddContent(23, "%");
        __builder.CloseElement();
        // A null or empty Caption leaves only the percentage.
        if (!string.IsNullOrEmpty(Caption))
        {
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", "rgauge__cap");
            __builder.AddContent(26, Caption);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n\r\n");
        // The -90deg rotation on the svg moves the stroke's starting point from the right side to
        // the top.
        __builder.AddMarkupContent(28, "<style>\r\n    .rgauge { position:relative; width:140px; height:140px; flex-shrink:0; }\r\n    .rgauge__svg { width:100%; height:100%; transform:rotate(-90deg); }\r\n    .rgauge__track { fill:none; stroke:color-mix(in srgb, var(--text-muted) 20%, transparent); stroke-width:3.6; }\r\n    .rgauge__fill { fill:none; stroke-width:3.6; stroke-linecap:round; transition:stroke-dasharray var(--transition); }\r\n    .rgauge__center { position:absolute; inset:0; display:flex; flex-direction:column; align-items:center; justify-content:center; gap:1px; }\r\n    .rgauge__pct { font-family:var(--font-mono); font-weight:800; font-size:1.45rem; letter-spacing:-0.02em; }\r\n    .rgauge__cap { font-size:0.55rem; letter-spacing:0.12em; text-transform:uppercase; color:var(--text-muted); }\r\n</style>");
    }
}
