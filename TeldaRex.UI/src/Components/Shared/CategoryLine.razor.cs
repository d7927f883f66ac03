/*
 * Renders one budget line as a top row (name, optional necessity letter, optional edit button,
 * spent amount, budget amount or prompt) and, only when the line has a limit, a progress bar under
 * it. All figures come from the BudgetLine parameter, which the component only reads. Clicks on
 * the edit button or the budget button are forwarded to the parent's OnEdit and OnAmount
 * callbacks, and whether those controls appear depends on OnEdit being bound and on Editable. A
 * scoped style block is emitted after the markup on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using TeldaRex.App.Services;
using TeldaRex.Application.Budgeting;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>A single category/sub-category line in a budget group: name and the necessity tag
/// printed after the name, the budget edit, and — when a budget is set — a thin progress bar
/// directly under it.</summary>
public class CategoryLine : ComponentBase
{
    [Parameter, EditorRequired] public BudgetLine Line { get; set; } = default!;
    [Parameter] public bool Editable { get; set; }
    [Parameter] public EventCallback OnAmount { get; set; }
    [Parameter] public EventCallback OnEdit { get; set; }

    /// <summary>
    /// Formats with the invariant culture so the CSS width always uses a dot, e.g. Progress 0.456
    /// gives "45.6%"; a culture with a comma decimal separator would otherwise yield an invalid
    /// value like "45,6%".
    /// </summary>
    private string Width => (Line.Progress * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// The Limit &gt; 0 check keeps the division from running on a zero limit. The ratio picks the
    /// colour: spent 900 of 1000 is 0.9, which is "near"; 1200 of 1000 is 1.2, which is "over"; 500
    /// of 1000 adds no modifier class.
    /// </summary>
    private string FillClass => Line.Limit > 0 ? (double)(Line.Spent / Line.Limit) switch
    {
        > 1 => "bar__fill--over",
        >= 0.85 => "bar__fill--near",
        _ => "",
    } : "";

    /// <summary>
    /// Any necessity other than Need is shown as "W".
    /// </summary>
    private static string TagLetter(CategoryNecessity necessity) =>
        necessity == CategoryNecessity.Need ? "N" : "W";

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff consistently, and
    /// each conditional block has its own numbers so adding or removing it does not shift the
    /// others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bud-cline");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bud-cline__top");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "bud-cline__name");
        builder.AddContent(6, Line.Name);
        builder.CloseElement();

        // The tag appears only when the line has a necessity; its modifier class is the lowercased
        // enum name, which must match the --need and --want rules in Styles.
        if (Line.Necessity is { } necessity)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "bud-cline__tag bud-cline__tag--" + necessity.ToString().ToLowerInvariant());
            builder.AddAttribute(9, "title", necessity.ToString());
            builder.AddContent(10, TagLetter(necessity));
            builder.CloseElement();
        }

        // The edit button exists only when the parent has bound OnEdit, so read-only hosts get no
        // dead control.
        if (OnEdit.HasDelegate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "bud-cline__edit");
            builder.AddAttribute(14, "title", "Edit category");
            builder.AddAttribute(15, "aria-label", "Edit category " + Line.Name);
            // Wraps the parent's callback as a click handler; the mouse arguments are not passed
            // on.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEdit));
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "pencil");
            builder.AddComponentParameter(19, "Size", 11d);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "bud-cline__spent num");
        builder.AddContent(22, Money.Inr0(Line.Spent));
        builder.CloseElement();

        // Editable lines get a button that raises OnAmount, reading "set budget" when there is no
        // limit; otherwise a plain span reads "no budget".
        if (Editable)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "bud-cline__limit bud-cline__limit--btn");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAmount));
            builder.AddAttribute(27, "aria-label", "Budget for " + Line.Name);
            builder.AddContent(28, Line.HasLimit ? "of " + Money.Inr0(Line.Limit) : "set budget");
            // A lock icon marks a limit that comes from a schedule, inside the same button.
            if (Line.FromSchedule)
            {
                builder.OpenComponent<Icon>(29);
                builder.AddComponentParameter(30, "Name", "lock");
                builder.AddComponentParameter(31, "Size", 9d);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "bud-cline__limit");
            builder.AddContent(34, Line.HasLimit ? "of " + Money.Inr0(Line.Limit) : "no budget");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The bar is drawn only for lines with a limit; FillClass still guards the division on its
        // own.
        if (Line.HasLimit)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "bar");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "bar__fill " + FillClass);
            builder.AddAttribute(39, "style", "width:" + Width);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Added after the root element, so the style tag sits beside it rather than inside it.
        builder.AddMarkupContent(40, Styles);
    }

    /// <summary>
    /// On coarse pointers the edit button is always visible because hover cannot reveal it, and the
    /// budget button gets a larger tap padding.
    /// </summary>
    private const string Styles = """
        <style>
            .bud-cline { flex:1; min-width:0; display:flex; flex-direction:column; gap:5px; }
            .bud-cline__top { display:flex; align-items:baseline; gap:7px; font-size:var(--step-sm); min-width:0; }
            .bud-cline__name { font-weight:600; color:var(--text-strong); flex:0 1 auto; min-width:0;
                white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .bud-catrow--sub .bud-cline__name { font-weight:500; color:var(--text); }
            .bud-cline__tag { display:inline-grid; place-items:center; width:15px; height:15px; border-radius:5px; font-size:10px;
                font-weight:800; font-family:var(--font-mono); flex-shrink:0; align-self:center; }
            .bud-cline__tag--need { background:var(--blue-tint); color:var(--blue-600); }
            .bud-cline__tag--want { background:var(--gold-tint); color:var(--gold-text); }
            .bud-cline__edit { border:0; background:none; color:var(--text-tertiary); padding:2px; border-radius:5px; cursor:pointer;
                opacity:0; transition:opacity var(--transition); align-self:center; }
            .bud-cline:hover .bud-cline__edit, .bud-cline__edit:focus-visible { opacity:1; }
            .bud-cline__spent { font-weight:600; color:var(--text-strong); margin-left:auto; }
            .bud-cline__limit { font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; }
            .bud-cline__limit--btn { border:0; background:none; font:inherit; font-size:var(--step-2xs); padding:2px 6px; margin:-2px -6px -2px 0;
                border-radius:6px; cursor:pointer; color:var(--text-muted); text-decoration:underline dotted; text-underline-offset:3px;
                display:inline-flex; align-items:center; gap:3px; }
            .bud-cline__limit--btn:hover { background:var(--brand-050); color:var(--text-strong); }
            @media (pointer: coarse) { .bud-cline__edit { opacity:1; } .bud-cline__limit--btn { padding:8px; } }
        </style>
        """;
}
