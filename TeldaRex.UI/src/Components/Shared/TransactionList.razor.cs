/*
 * Renders a flat list of transaction rows from the Items parameter, with no loading or state of
 * its own. For each item, the category name feeds Palette.ForCategory, whose colour tints both the
 * icon bubble and the dot. The category name also goes, with the icon key, to
 * Display.CategoryIcon. An empty Items renders just the empty container plus the style block.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Transactions;

namespace TeldaRex.App.Components.Shared;

/// <summary>Recent transactions as a clean editorial list: category glyph, merchant, then amount.</summary>
public class TransactionList : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array so the loop has something to enumerate before a value is bound;
    /// EditorRequired only makes the editor warn when the attribute is left out.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<TransactionListItem> Items { get; set; } = Array.Empty<TransactionListItem>();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "txnl");
        // The same sequence numbers repeat on every pass; rows carry no key, so between renders
        // they are matched by position.
        foreach (var t in Items) {
            // Computed once per row and used twice, for the icon colour and the dot background, so
            // the two always agree.
            var tint = Palette.ForCategory(t.CategoryName);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "txnl__row");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "txnl__ic");
        builder.AddAttribute(6, "style", "color:" + ( tint ));
        builder.OpenComponent<Icon>(7);
        // Both the icon key and the category name are passed; how they combine into an icon name
        // is decided by Display.CategoryIcon.
        builder.AddComponentParameter(8, "Name", Display.CategoryIcon( t.CategoryIconKey, t.CategoryName ));
        builder.AddComponentParameter(9, "Size", 18d);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "txnl__main");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "txnl__title");
        builder.AddContent(15, t.Description);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n                ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "txnl__sub");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "txnl__dot");
        builder.AddAttribute(21, "style", "background:" + ( tint ));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n                    ");
        // Falls back to the account name when the category is null, empty or only whitespace, so
        // an uncategorised row still has a subtitle.
        builder.AddContent(23, string.IsNullOrWhiteSpace(t.CategoryName) ? t.AccountName : t.CategoryName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n            ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "txnl__right");
        builder.OpenElement(27, "div");
        // Zero counts as a gain: an amount of 0 gets the gain class, and only amounts below zero
        // get loss.
        builder.AddAttribute(28, "class", "txnl__amt num " + ( t.Amount >= 0 ? "gain" : "loss" ));
        builder.AddContent(29, Money.Signed(t.Amount));
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n                ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "txnl__date num");
        // Formats as a two-digit day, an abbreviated month name and a four-digit year; the month
        // names come from the current culture.
        builder.AddContent(33, t.Date.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(34, "\r\n\r\n");
        // Emitted after the list on every render, even when Items is empty.
        builder.AddMarkupContent(35, "<style>\r\n    .txnl { display:flex; flex-direction:column; }\r\n    .txnl__row { display:grid; grid-template-columns:auto 1fr auto; align-items:center; gap:0.9rem;\r\n        padding:0.7rem 0.15rem; border-bottom:1px solid var(--border); }\r\n    .txnl__row:last-child { border-bottom:none; }\r\n    .txnl__ic { display:inline-flex; align-items:center; justify-content:center; width:2.5rem; height:2.5rem;\r\n        border-radius:50%; background:color-mix(in srgb, currentColor 14%, transparent); flex-shrink:0; }\r\n    .txnl__main { min-width:0; }\r\n    .txnl__title { color:var(--text-strong); font-weight:700; font-size:var(--step-md);\r\n        white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n    .txnl__sub { display:flex; align-items:center; gap:0.4rem; color:var(--text-muted); font-size:var(--step-sm);\r\n        margin-top:0.12rem; white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n    .txnl__dot { width:8px; height:8px; border-radius:50%; flex-shrink:0; }\r\n    .txnl__right { display:flex; flex-direction:column; align-items:flex-end; gap:0.1rem; }\r\n    .txnl__amt { font-weight:800; font-size:var(--step-md); white-space:nowrap; }\r\n    .txnl__date { color:var(--text-muted); font-size:var(--step-sm); white-space:nowrap; }\r\n</style>");
    }
}
