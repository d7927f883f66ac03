/*
 * Lists a household's categories by kind (expense, income, transfer) as tabs with counts, showing
 * top-level categories with their direct children as chips, and opens an editor to add or change
 * one. On start it first ensures the default categories exist, then loads the full list into _all,
 * which every render filters by the selected _kind. Edit and add actions record the target in
 * _editCategory and _newParent and then either hand a CategoryEditRequest to the host through
 * OnOpenEditor or set _editing so an inline CategoryEditor is rendered. After an inline save the
 * list is reloaded and OnChanged is raised; after a host-side save the host is expected to call
 * ReloadAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>Browse the expense/income/transfer tree, add or edit one.
///
/// The editor can open two ways: inline (rendered right here) or, when the host sets
/// <see cref="OnOpenEditor"/>, by asking that host to show one shared editor for the page.</summary>
public class CategoryManager : ComponentBase
{
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ITransactionService Txns { get; set; } = default!;

    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Set to let the host show one editor for the whole page instead of this manager
    /// rendering its own inline one.</summary>
    [Parameter] public EventCallback<CategoryEditRequest> OnOpenEditor { get; set; }

    /// <summary>
    /// Tab order on screen.
    /// </summary>
    private static readonly CategoryKind[] Kinds = [CategoryKind.Expense, CategoryKind.Income, CategoryKind.Transfer];

    /// <summary>
    /// Starts empty so the first render, which can run before loading finishes, shows empty tabs
    /// with zero counts rather than failing.
    /// </summary>
    private IReadOnlyList<CategoryDto> _all = [];
    /// <summary>
    /// Exposes the loaded list read-only to a host that holds a reference to this component.
    /// </summary>
    public IReadOnlyList<CategoryDto> All => _all;

    private CategoryKind _kind = CategoryKind.Expense;
    private bool _editing;
    private CategoryDto? _editCategory;
    /// <summary>
    /// Parent id for a new sub-category; null when adding a top-level category or editing an
    /// existing one.
    /// </summary>
    private Guid? _newParent;

    /// <summary>Refetches the categories and repaints; the host calls this after its shared
    /// editor saves.</summary>
    public async Task ReloadAsync()
    {
        // StateHasChanged is needed because the host calls this outside this component's own event
        // handlers, so no render would follow on its own.
        await LoadAsync();
        StateHasChanged();
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs before the list is loaded so the first listing already includes the defaults.
        await Txns.EnsureDefaultCategoriesAsync(Session.HouseholdId);
        await LoadAsync();
    }

    private async Task LoadAsync() => _all = await Txns.ListCategoriesAsync(Session.HouseholdId);

    /// <summary>
    /// Editing passes the category and no parent, adding under a top passes only its id, and a new
    /// top-level category passes neither.
    /// </summary>
    private Task Edit(CategoryDto c) => Open(c, null);
    private Task AddUnder(CategoryDto parent) => Open(null, parent.Id);
    private Task AddTop() => Open(null, null);

    private async Task Open(CategoryDto? category, Guid? parent)
    {
        // Both fields are set even when the host will show the editor, so the inline path and the
        // host path start from the same state.
        _editCategory = category;
        _newParent = parent;

        if (OnOpenEditor.HasDelegate)
            await OnOpenEditor.InvokeAsync(new CategoryEditRequest(category, parent, _kind, _all));
        else
            _editing = true;
    }

    /// <summary>
    /// Only clears the flag; the stored category and parent are overwritten by the next Open.
    /// </summary>
    private void Close() => _editing = false;

    private async Task SavedAsync()
    {
        // Closes the editor first, then reloads, so the next render shows the saved change, and
        // only then tells the parent.
        _editing = false;
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Expense and any unlisted kind fall through to "Expenses".
    /// </summary>
    private static string KindLabel(CategoryKind kind) => kind switch
    {
        CategoryKind.Income   => "Income",
        CategoryKind.Transfer => "Transfer",
        _ => "Expenses",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "catman");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pill-tabs catman__tabs");
        // Adds a valueless attribute, which renders as present with no value.
        builder.AddAttribute(4, "data-roving");
        builder.AddAttribute(5, "role", "tablist");
        foreach (var kind in Kinds)
        {
            var selected = _kind == kind;
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "role", "tab");
            builder.AddAttribute(9, "class", "pill-tab " + (selected ? "active" : ""));
            builder.AddAttribute(10, "aria-selected", selected ? "true" : "false");
            // Each iteration captures its own kind, so every tab sets its own value; the event
            // callback triggers a re-render afterwards.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kind = kind; }));
            builder.AddContent(12, KindLabel(kind));
            builder.AddContent(13, " ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "catman__count");
            // Counts every category of that kind in the full list, sub-categories included.
            builder.AddContent(16, _all.Count(c => c.Kind == kind));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "ul");
        builder.AddAttribute(19, "class", "catman__list");

        // A category is treated as top-level when it has no parent or its parent is not in the
        // list, so orphans still show. Example: if the parent of "Fuel" is absent, "Fuel" is
        // listed as its own top item. Results are ordered by name.
        var tops = _all
            .Where(c => c.Kind == _kind && (c.ParentId is null || _all.All(p => p.Id != c.ParentId)))
            .OrderBy(c => c.Name);

        foreach (var top in tops)
        {
            // Children are matched by parent id alone, and only direct children of each top are
            // listed.
            var subs = _all.Where(c => c.ParentId == top.Id).OrderBy(c => c.Name).ToList();

            builder.OpenElement(20, "li");
            builder.AddAttribute(21, "class", "catman__item");
            builder.AddAttribute(22, "data-category", top.Name);

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "catman__head");

            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "catman__glyph");
            builder.AddAttribute(27, "style", "color:" + Palette.ForCategory(top.Name));
            builder.OpenComponent<Icon>(28);
            builder.AddComponentParameter(29, "Name", Display.CategoryIcon(top.IconKey, top.Name));
            builder.AddComponentParameter(30, "Size", 16d);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "catman__name");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(top)));
            builder.AddContent(36, top.Name);
            builder.CloseElement();

            // The top shows its effective necessity as a full word, with a modifier class matching
            // the --need or --want style.
            if (top.EffectiveNecessity is { } necessity)
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "catman__tag catman__tag--" + necessity.ToString().ToLowerInvariant());
                builder.AddContent(39, necessity.ToString());
                builder.CloseElement();
            }

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "catman__add");
            builder.AddAttribute(43, "title", "Add a sub-category to " + top.Name);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddUnder(top)));
            builder.OpenComponent<Icon>(45);
            builder.AddComponentParameter(46, "Name", "plus");
            builder.AddComponentParameter(47, "Size", 13d);
            builder.CloseComponent();
            builder.AddContent(48, " Sub-category");
            builder.CloseElement();

            builder.CloseElement();

            if (subs.Count > 0)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "catman__subs");
                foreach (var sub in subs)
                {
                    // A sub gets the "own" styling and a letter badge only when it sets a
                    // necessity that differs from the top's own setting. For example, a Want sub
                    // under a Need top gets "W"; a Need sub under it, or a sub with none set, gets
                    // no badge.
                    var ownNecessity = sub.Necessity is not null && sub.Necessity != top.Necessity;

                    builder.OpenElement(51, "button");
                    builder.AddAttribute(52, "type", "button");
                    builder.AddAttribute(53, "class", "catman__sub " + (ownNecessity ? "catman__sub--own" : ""));
                    // The tooltip shows the effective necessity, or nothing when there is none.
                    builder.AddAttribute(54, "title", sub.EffectiveNecessity?.ToString() ?? "");
                    builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(sub)));
                    builder.AddContent(56, sub.Name);
                    if (sub.Necessity is { } own && own != top.Necessity)
                    {
                        builder.OpenElement(57, "span");
                        builder.AddAttribute(58, "class", "catman__tag catman__tag--" + own.ToString().ToLowerInvariant());
                        builder.AddContent(59, own == CategoryNecessity.Need ? "N" : "W");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // Adds a top-level category in the currently selected kind, labelled for example "New
        // income category".
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "type", "button");
        builder.AddAttribute(63, "class", "btn catman__new");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTop));
        builder.OpenComponent<Icon>(65);
        builder.AddComponentParameter(66, "Name", "plus");
        builder.AddComponentParameter(67, "Size", 14d);
        builder.CloseComponent();
        builder.AddContent(68, " New ");
        builder.AddContent(69, KindLabel(_kind).ToLowerInvariant());
        builder.AddContent(70, " category");
        builder.CloseElement();

        builder.CloseElement();

        // The inline editor is built only when no host editor is bound, so the two paths never
        // show at the same time.
        if (_editing && !OnOpenEditor.HasDelegate)
        {
            builder.OpenComponent<CategoryEditor>(71);
            builder.AddComponentParameter(72, "Category", _editCategory);
            builder.AddComponentParameter(73, "ParentId", _newParent);
            builder.AddComponentParameter(74, "Kind", _kind);
            builder.AddComponentParameter(75, "All", _all);
            // Cancelling only hides the editor, while saving also reloads and notifies the parent.
            builder.AddComponentParameter(76, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(77, "OnSaved", EventCallback.Factory.Create(this, SavedAsync));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(78, Styles);
    }

    /// <summary>
    /// The 37px left margin on the sub list equals the 28px glyph plus the 9px header gap, which
    /// lines the chips up under the category name.
    /// </summary>
    private const string Styles = """
        <style>
            .catman__tabs { margin-bottom:14px; }
            .catman__count { opacity:0.6; font-weight:500; margin-left:3px; }
            .catman__list { list-style:none; margin:0; padding:0; display:flex; flex-direction:column; }
            .catman__item { padding:10px 0; border-bottom:1px solid var(--divider); }
            .catman__head { display:flex; align-items:center; gap:9px; }
            .catman__glyph { display:inline-grid; place-items:center; width:28px; height:28px; border-radius:8px; flex-shrink:0;
                background:color-mix(in srgb, currentColor 14%, transparent); }
            .catman__name { border:0; background:none; padding:0; font:inherit; font-weight:700; color:var(--text-strong); cursor:pointer; text-align:left; }
            .catman__name:hover { text-decoration:underline; }
            .catman__tag { font-size:10px; font-weight:800; letter-spacing:0.05em; text-transform:uppercase; padding:2px 6px; border-radius:99px; }
            .catman__tag--need { background:var(--blue-tint); color:var(--blue-600); }
            .catman__tag--want { background:var(--gold-tint); color:var(--gold-text); }
            .catman__add { margin-left:auto; display:inline-flex; align-items:center; gap:4px; border:0; background:none; color:var(--text-muted);
                font:inherit; font-size:var(--step-xs); cursor:pointer; padding:4px 8px; border-radius:99px; }
            .catman__add:hover { background:var(--brand-050); color:var(--text-strong); }
            .catman__subs { display:flex; flex-wrap:wrap; gap:6px; margin:8px 0 0 37px; }
            .catman__sub { display:inline-flex; align-items:center; gap:5px; border:1px solid var(--border); background:var(--surface-2);
                color:var(--text); border-radius:99px; padding:4px 10px; font:inherit; font-size:var(--step-xs); cursor:pointer; }
            .catman__sub:hover { border-color:var(--brand-500); color:var(--text-strong); }
            .catman__sub .catman__tag { padding:1px 5px; }
            .catman__new { margin-top:14px; display:inline-flex; align-items:center; gap:6px; }
        </style>
        """;
}
