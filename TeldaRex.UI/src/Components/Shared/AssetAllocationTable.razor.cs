/*
 * Shows an asset allocation as a row of coloured segments sized by each class's share of total
 * current value. Below it sits a table with one row per asset class and, under any expanded class,
 * one row per account. Expansion state lives in the _expanded set, which persists between renders.
 * Clicking a class row calls Toggle through an EventCallback bound to this component, and the
 * re-render that follows reads the set to decide which class rows get their account rows and the
 * open chevron styling. Percentages come from Pct and widths from Fmt, both culture-invariant, and
 * the style block is emitted after the content in both branches.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Analytics;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>❖ ASSET ALLOCATION — coloured bar + expandable class→account table.</summary>
public class AssetAllocationTable : ComponentBase
{
    /// <summary>
    /// Treated as optional despite EditorRequired: a null model shows the same empty message as one
    /// with no rows.
    /// </summary>
    [Parameter, EditorRequired] public AssetAllocation Model { get; set; } = null!;

    /// <summary>
    /// Holds the asset classes whose account rows are shown; it starts empty, so every class starts
    /// collapsed, and only Toggle changes it.
    /// </summary>
    private readonly HashSet<AssetClass> _expanded = [];

    private const string Styles = """
        <style>
            .alloc-bar { display:flex; gap:2px; height:14px; border-radius:999px; overflow:hidden; margin-bottom:1.2rem; }
            .alloc-bar__seg { min-width:2px; transition: filter var(--transition); }
            .alloc-bar__seg:hover { filter: brightness(1.15); }

            .alloc-table { table-layout:auto; }
            .alloc-row { cursor:pointer; }
            .alloc-glyph { display:inline-grid; place-items:center; width:1.6rem; height:1.6rem; border-radius:7px;
                background:color-mix(in srgb, currentColor 15%, transparent); margin-right:0.6rem; vertical-align:middle; }
            .alloc-name { color:var(--text-strong); font-weight:700; }
            .alloc-share { color:var(--text-muted); margin-left:0.5rem; font-size:var(--step-xs); }
            .alloc-strong { color:var(--text-strong); font-weight:700; }
            .alloc-sub { display:block; color:var(--text-muted); font-size:var(--step-xs); font-weight:400; margin-top:0.1rem; }
            .alloc-chev { display:inline-block; color:var(--accent); font-size:1.2rem; transition: transform var(--transition); }
            .alloc-row--open .alloc-chev { transform: rotate(90deg); }

            .alloc-sub-row td { background: color-mix(in srgb, var(--surface) 60%, transparent); border-bottom:1px solid var(--border); }
            .alloc-sub-row td:first-child { padding-left:2rem; }
            .alloc-acct { color:var(--text); font-size:var(--step-sm); }
            .alloc-acct::before { content:"↳"; color:var(--text-muted); margin-right:0.5rem; }
        </style>
        """;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Model is null || Model.Rows.Count == 0)
        {
            builder.AddMarkupContent(0,
                "<div class=\"empty\" style=\"padding:2rem 1rem\"><span class=\"empty__spark\">&#9711;</span> " +
                "<p>No assets yet. Import a statement or add a manual asset to see your allocation.</p></div>");
        }
        else
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alloc-bar");
            builder.AddAttribute(3, "role", "img");
            builder.AddAttribute(4, "aria-label", "Allocation by asset type");
            // Segments follow Model.Rows order, the same order the table rows use below.
            foreach (var row in Model.Rows)
            {
                // Share is in percent; e.g. 25000 of 100000 gives 25 and width:25%, while a zero
                // or negative total yields 0 so no division happens. The CSS min-width of 2px
                // keeps tiny shares visible.
                var share = Model.TotalCurrent > 0 ? (double)(row.CurrentValue / Model.TotalCurrent) * 100d : 0d;
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "alloc-bar__seg");
                builder.AddAttribute(7, "title", Label(row.AssetClass) + " " + Pct(row.CurrentValue, Model.TotalCurrent));
                // The bar segment and the row glyph both take their colour from
                // Palette.ForAssetClass for the class.
                builder.AddAttribute(8, "style", "width:" + Fmt(share) + "%;background:" + Palette.ForAssetClass(row.AssetClass));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "table alloc-table");
            // The header has five columns, and class rows and account rows each emit five cells to
            // match it.
            builder.AddMarkupContent(11,
                "<thead><tr><th>Asset Type</th> " +
                "<th class=\"num\">Investment Value</th> " +
                "<th class=\"num\">Current Value (%)</th> " +
                "<th class=\"num\">Unrealised P&amp;L (%)</th> " +
                "<th aria-label=\"Expand\"></th></tr></thead> ");

            builder.OpenElement(12, "tbody");
            foreach (var row in Model.Rows)
            {
                var open = _expanded.Contains(row.AssetClass);

                builder.OpenElement(13, "tr");
                builder.AddAttribute(14, "class", "alloc-row " + (open ? "alloc-row--open" : ""));
                // The lambda captures the per-iteration row, so each row toggles its own class.
                // Because the callback receiver is this component, it re-renders after Toggle and
                // the row's expansion updates.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(row.AssetClass)));

                builder.OpenElement(16, "td");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "alloc-glyph");
                builder.AddAttribute(19, "style", "color:" + Palette.ForAssetClass(row.AssetClass));
                builder.OpenComponent<Icon>(20);
                builder.AddComponentParameter(21, "Name", Display.AssetClassIcon(row.AssetClass));
                builder.AddComponentParameter(22, "Size", 14d);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(23, " ");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "alloc-name");
                builder.AddContent(26, Label(row.AssetClass));
                builder.CloseElement();
                builder.AddMarkupContent(27, " ");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "alloc-share");
                builder.AddContent(30, Pct(row.CurrentValue, Model.TotalCurrent));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(31, " ");
                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "class", "num");
                builder.AddContent(34, Money.Inr0(row.InvestmentValue));
                builder.CloseElement();

                builder.AddMarkupContent(35, " ");
                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "class", "num");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "alloc-strong");
                builder.AddContent(40, Money.Inr0(row.CurrentValue));
                builder.CloseElement();
                builder.AddMarkupContent(41, " ");
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "alloc-sub");
                builder.AddContent(44, Pct(row.CurrentValue, Model.TotalCurrent));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(45, " ");
                builder.OpenElement(46, "td");
                // Zero unrealised counts as a gain.
                builder.AddAttribute(47, "class", "num " + (row.Unrealised >= 0 ? "gain" : "loss"));
                builder.AddContent(48, Money.Signed(row.Unrealised));
                builder.AddMarkupContent(49, " ");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "alloc-sub");
                // Return on cost; e.g. −1500 on an investment of 10000 shows −15%, and an
                // investment of zero shows 0%.
                builder.AddContent(52, Pct(row.Unrealised, row.InvestmentValue));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(53, " ");
                // The last cell holds only the chevron, which the alloc-row--open modifier rotates
                // by 90 degrees through the CSS.
                builder.AddMarkupContent(54, "<td class=\"num\"><span class=\"alloc-chev\">&rsaquo;</span></td>");
                builder.CloseElement();

                // Account rows are emitted right after their class row so they read as its
                // children, and they carry no share or return percentage.
                if (open)
                {
                    foreach (var account in row.Accounts)
                    {
                        builder.OpenElement(55, "tr");
                        builder.AddAttribute(56, "class", "alloc-sub-row");

                        builder.OpenElement(57, "td");
                        builder.OpenElement(58, "span");
                        builder.AddAttribute(59, "class", "alloc-acct");
                        builder.AddContent(60, account.AccountName);
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.AddMarkupContent(61, " ");
                        builder.OpenElement(62, "td");
                        builder.AddAttribute(63, "class", "num");
                        builder.AddContent(64, Money.Inr0(account.InvestmentValue));
                        builder.CloseElement();

                        builder.AddMarkupContent(65, " ");
                        builder.OpenElement(66, "td");
                        builder.AddAttribute(67, "class", "num");
                        builder.AddContent(68, Money.Inr0(account.CurrentValue));
                        builder.CloseElement();

                        builder.AddMarkupContent(69, " ");
                        builder.OpenElement(70, "td");
                        builder.AddAttribute(71, "class", "num " + (account.Unrealised >= 0 ? "gain" : "loss"));
                        builder.AddContent(72, Money.Signed(account.Unrealised));
                        builder.CloseElement();

                        // This blank fifth cell keeps account rows aligned under the chevron
                        // column.
                        builder.AddMarkupContent(73, " <td></td>");
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(74, Styles);
    }

    private void Toggle(AssetClass ac)
    {
        // Remove reports whether the class was present, and the class is added only when it was
        // not, so each call flips membership.
        if (!_expanded.Remove(ac)) _expanded.Add(ac);
    }

    /// <summary>
    /// The % format multiplies by 100 and keeps up to two decimals, so 0.1234 becomes 12.34%; a
    /// zero whole returns 0% instead of dividing.
    /// </summary>
    private static string Pct(decimal part, decimal whole)
        => whole == 0 ? "0%" : (part / whole).ToString("0.##%", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps the decimal point that CSS widths need; e.g. 33.3333 becomes 33.33.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Known classes map to display names, and any other value falls back to its enum name.
    /// </summary>
    private static string Label(AssetClass ac) => ac switch
    {
        AssetClass.RealEstate   => "Real-Estate",
        AssetClass.EquityIndia  => "Equity (India)",
        AssetClass.EquityInternational => "Equity (International)",
        AssetClass.MutualFund   => "Mutual Fund",
        AssetClass.FixedIncome  => "Fixed Income",
        AssetClass.Retirement   => "PPF / EPF / NPS",
        AssetClass.UnlistedShares => "Unlisted Shares",
        _                       => ac.ToString(),
    };
}
