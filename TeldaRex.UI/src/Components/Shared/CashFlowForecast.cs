/*
 * Shows a twelve-month forecast of property, loan and bill outflows for the session's household as
 * a clickable bar chart, with a detail list for one month. OnInitializedAsync loads the months
 * once from the forecast service, starting from today. BuildRenderTree then draws one bar per
 * month, scaled against the largest month's total, with stacked bill, instalment and
 * builder-demand segments. Clicking a bar stores its month in _picked, and the re-render that
 * follows works out again which month the detail panel lists. Only the style block is drawn while
 * loading, after a failed load, or when no month has a positive total.
 */
using System;
using System.Linq;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

public class CashFlowForecast : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Inject] private AppSession Session { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private TeldaRex.Application.Properties.ICashFlowForecastService Forecast { get; set; } = default!;

    /// <summary>
    /// Null until the load finishes. After a failure it is set to empty rather than left null, and
    /// in either case BuildRenderTree draws no card.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<TeldaRex.Application.Properties.ForecastMonth>? _months;
    /// <summary>
    /// The month the user last clicked. When it is null, the detail panel falls back to the first
    /// spike month, then to the first month with a positive total.
    /// </summary>
    private System.DateOnly? _picked;

    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        try
        {
            // Asks for 12 months, which matches the repeat(12, ...) grid columns in the style
            // block below. Changing one without the other leaves the bars out of step with the
            // grid.
            _months = await Forecast.MonthsAsync(Session.HouseholdId, System.DateOnly.FromDateTime(System.DateTime.Today), 12);
        }
        catch (System.Exception) { _months = System.Array.Empty<TeldaRex.Application.Properties.ForecastMonth>(); }
    }

    /// <summary>
    /// Turns a segment amount into a flex-grow value. Only the ratio between a month's three
    /// segments matters, so dividing each by 1000 shortens the numbers without changing their
    /// shares: bills of 12,500 and instalments of 37,500 give 12.5 and 37.5, a one-to-three split.
    /// Zero or negative amounts give "0", so they take no space. The invariant culture keeps the
    /// dot as the decimal separator that CSS needs.
    /// </summary>
    private static string Grow(decimal v) => v <= 0 ? "0" :
        (v / 1000m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var months = _months;
        // The Any check ensures that at least one positive month exists. Because of that, the
        // First call two lines down cannot throw and peak is above zero.
        if (months is not null && months.Any(m => m.Total > 0))
        {
            var peak = months.Max(m => m.Total);
            // A picked month that is not in the list, or no pick at all, falls through to the
            // first spike and then to the first positive month.
            var selected = months.FirstOrDefault(m => m.Month == _picked) ?? months.FirstOrDefault(m => m.IsSpike) ?? months.First(m => m.Total > 0);
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card cff");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "cff__head");
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "section-label");
            __builder.AddMarkupContent(6, "Property and loans · next ");
            __builder.AddContent(7, months.Count);
            __builder.AddContent(8, " months");
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n            ");
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "cff__total num");
            // The header sums every listed month's total, including months whose total is zero or
            // negative.
            __builder.AddContent(12, Money.Compact(months.Sum(m => m.Total)));
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n            ");
            __builder.AddMarkupContent(14, "<div class=\"cff__legend\"><span><i class=\"cff__key cff__key--builder\"></i>Builder</span>\r\n                <span><i class=\"cff__key cff__key--loan\"></i>Loan</span>\r\n                <span><i class=\"cff__key cff__key--bill\"></i>Bills</span></div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\r\n        ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "cff__bars");
            __builder.AddAttribute(18, "role", "list");
            // Draws one button per month, in the order the service returned them.
            foreach (var m in months)
            {
                // Bar height as a percentage of the tallest month: with peak 200,000, a month of
                // 50,000 gives 25.
                var height = peak == 0 ? 0d : (double)(m.Total / peak) * 100d;
                __builder.OpenElement(19, "button");
                __builder.AddAttribute(20, "class", "cff__month " + (m.IsSpike ? "cff__month--spike" : "") + " " + (m.Month == selected.Month ? "cff__month--picked" : ""));
                __builder.AddAttribute(21, "role", "listitem");
                __builder.AddAttribute(22, "title", $"{m.Month:MMMM yyyy}: {Money.Inr0(m.Total)}");
                // Each callback closes over its own loop variable, so it records that bar's month.
                // The event callback re-renders this component, which moves the picked styling and
                // the detail panel.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _picked = m.Month));
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "cff__flag");
                __builder.AddContent(26, m.IsSpike ? "▲" : "");
                __builder.CloseElement();
                __builder.AddMarkupContent(27, "\r\n                    ");
                __builder.OpenElement(28, "span");
                __builder.AddAttribute(29, "class", "cff__stack");
                // Holds any positive month at least 3% tall so it stays visible and clickable:
                // with peak 200,000, a 4,000 month computes to 2% and is drawn at 3%. A zero or
                // negative total ends at 0%, because a negative height loses to the zero floor.
                __builder.AddAttribute(30, "style", "height:" + Math.Max(m.Total > 0 ? 3d : 0d, height).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
                // The stack's CSS reverses its column, so this first child, bills, sits at the
                // bottom, with instalments above it and builder demands on top.
                __builder.OpenElement(31, "i");
                __builder.AddAttribute(32, "class", "cff__seg cff__seg--bill");
                __builder.AddAttribute(33, "style", "flex-grow:" + Grow(m.Bills));
                __builder.CloseElement();
                __builder.AddMarkupContent(34, "\r\n                        ");
                __builder.OpenElement(35, "i");
                __builder.AddAttribute(36, "class", "cff__seg cff__seg--loan");
                __builder.AddAttribute(37, "style", "flex-grow:" + Grow(m.Instalments));
                __builder.CloseElement();
                __builder.AddMarkupContent(38, "\r\n                        ");
                __builder.OpenElement(39, "i");
                __builder.AddAttribute(40, "class", "cff__seg cff__seg--builder");
                __builder.AddAttribute(41, "style", "flex-grow:" + Grow(m.Demands));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n                    ");
                __builder.OpenElement(43, "span");
                __builder.AddAttribute(44, "class", "cff__label");
                // Month names here and in the detail head are formatted with the current culture,
                // unlike the invariant numbers in the style attributes.
                __builder.AddContent(45, m.Month.ToString("MMM"));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\r\n        ");
            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "cff__detail");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "cff__detail-head");
            __builder.OpenElement(51, "b");
            __builder.AddContent(52, selected.Month.ToString("MMMM yyyy"));
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\r\n                ");
            __builder.OpenElement(54, "span");
            __builder.AddAttribute(55, "class", "num");
            __builder.AddContent(56, Money.Inr0(selected.Total));
            __builder.CloseElement();
            // The warning chip follows the service's IsSpike flag; this component does not compare
            // totals itself.
            if (selected.IsSpike) { __builder.AddMarkupContent(57, "<span class=\"chip chip--warn cff__spike\">well above a usual month</span>"); }
            __builder.CloseElement();
            __builder.AddMarkupContent(58, "\r\n            ");
            __builder.OpenElement(59, "ul");
            __builder.AddAttribute(60, "class", "cff__items");
            // Items are listed in the order the service supplies them, with no sorting or grouping
            // by kind.
            foreach (var item in selected.Items)
            {
                __builder.OpenElement(61, "li");
                __builder.AddAttribute(62, "class", "cff__item");
                __builder.OpenElement(63, "i");
                // Any kind other than Instalment or PropertyBill is drawn as a builder demand, so a new
                // kind would silently take the builder colour.
                __builder.AddAttribute(64, "class", "cff__key cff__key--" + (item.Kind == TeldaRex.Application.Properties.ForecastKind.Instalment ? "loan" : item.Kind == TeldaRex.Application.Properties.ForecastKind.PropertyBill ? "bill" : "builder"));
                __builder.CloseElement();
                __builder.AddMarkupContent(65, "\r\n                        ");
                __builder.OpenElement(66, "span");
                __builder.AddAttribute(67, "class", "cff__item-date");
                __builder.AddContent(68, item.Date.ToString("d MMM"));
                __builder.CloseElement();
                __builder.AddMarkupContent(69, "\r\n                        ");
                __builder.OpenElement(70, "span");
                __builder.AddAttribute(71, "class", "cff__item-label");
                __builder.AddContent(72, item.Label);
                // Estimated items keep their amount but get a suffix marking them as not yet
                // demanded.
                __builder.AddContent(73, item.Estimated ? " · expected, not demanded yet" : "");
                __builder.CloseElement();
                __builder.AddMarkupContent(74, "\r\n                        ");
                __builder.OpenElement(75, "span");
                __builder.AddAttribute(76, "class", "num cff__item-amt");
                __builder.AddContent(77, Money.Inr0(item.Amount));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Emitted on every render, including the renders that draw no card.
        __builder.AddMarkupContent(78, "<style>\r\n    .cff { margin-bottom:14px; }\r\n    .cff__head { display:flex; align-items:baseline; gap:12px; flex-wrap:wrap; }\r\n    .cff__total { font-family:var(--font-display); font-weight:200; font-size:1.6rem; color:var(--text-strong); }\r\n    .cff__legend { display:flex; gap:12px; margin-left:auto; font-size:var(--step-xs); color:var(--text-muted); }\r\n    .cff__key { display:inline-block; width:9px; height:9px; border-radius:2px; margin-right:5px; vertical-align:middle; }\r\n    .cff__key--builder, .cff__seg--builder { background:var(--accent-2); }\r\n    .cff__key--loan, .cff__seg--loan { background:var(--accent-3); }\r\n    .cff__key--bill, .cff__seg--bill { background:var(--primary); }\r\n    .cff__bars { display:grid; grid-template-columns:repeat(12, minmax(0, 1fr)); gap:6px; height:150px; margin:14px 0 6px; align-items:end; }\r\n    .cff__month { display:flex; flex-direction:column; justify-content:flex-end; align-items:stretch; height:100%; padding:0; background:none; border:0; cursor:pointer; color:inherit; }\r\n    .cff__flag { height:14px; font-size:var(--step-2xs); text-align:center; color:var(--accent-2); }\r\n    .cff__stack { display:flex; flex-direction:column-reverse; border-radius:4px 4px 0 0; overflow:hidden; opacity:.75; transition:opacity var(--transition); }\r\n    .cff__seg { display:block; flex-basis:0; min-height:0; }\r\n    .cff__month:hover .cff__stack, .cff__month--picked .cff__stack { opacity:1; }\r\n    .cff__month--picked .cff__label { color:var(--text-strong); font-weight:800; }\r\n    .cff__label { font-size:var(--step-2xs); text-align:center; margin-top:4px; color:var(--text-muted); font-family:var(--font-mono); text-transform:uppercase; }\r\n    .cff__detail { border-top:1px solid var(--border); padding-top:10px; }\r\n    .cff__detail-head { display:flex; align-items:center; gap:10px; flex-wrap:wrap; }\r\n    .cff__items { list-style:none; margin:8px 0 0; padding:0; }\r\n    .cff__item { display:grid; grid-template-columns:auto 56px 1fr auto; align-items:center; gap:8px; padding:5px 0; font-size:var(--step-sm); }\r\n    .cff__item-date { color:var(--text-muted); font-family:var(--font-mono); font-size:var(--step-xs); }\r\n    .cff__item-label { min-width:0; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n    @media (max-width: 759px) {\r\n        .cff__bars { gap:3px; height:120px; }\r\n        .cff__legend { margin-left:0; flex-basis:100%; }\r\n    }\r\n</style>");
    }
}
