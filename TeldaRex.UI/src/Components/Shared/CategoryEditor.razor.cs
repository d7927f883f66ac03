using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

// Name, icon, kind and which category this one sits under. Choosing a
// parent subsumes it: a sub-category carries no own kind and no own icon,
// because it shows the parent's.
public partial class CategoryEditor : ComponentBase
{
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ITransactionService Txns { get; set; } = null!;

    [Parameter] public CategoryDto? Category { get; set; }

    /// <summary>
    /// What to create under. A caller asking for a sub-category names the
    /// parent.
    /// </summary>
    [Parameter] public Guid? ParentId { get; set; }
    [Parameter] public CategoryKind Kind { get; set; }

    /// <summary>
    /// The categories, out of which a parent is chosen.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<CategoryDto> All { get; set; } = Array.Empty<CategoryDto>();

    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    private bool IsNew => Category == null;
    /// <summary>
    /// A row with children cannot pick a parent. This keeps the hierarchy at two levels, since
    /// Parents offers only top-level rows.
    /// </summary>
    private bool HasChildren => Category is not null && All.Any(x => x.ParentId == Category.Id);
    /// <summary>
    /// Null when the chosen id is not in All, so EffectiveKind then falls back to the row's own
    /// _kind.
    /// </summary>
    private CategoryDto? Parent => _parentId is Guid p ? All.FirstOrDefault(c => c.Id == p) : null;
    private string ParentName => Parent?.Name ?? "";
    private CategoryNecessity? ParentNecessity => Parent?.Necessity;

    /// <summary>What the row will read as — the parent's, if it has one.</summary>
    private CategoryKind EffectiveKind => Parent?.Kind ?? _kind;

    // A category cannot move into itself or into one of its own subtree.
    private IEnumerable<CategoryDto> Parents => All
        .Where(c => c.ParentId is null && c.Id != Category?.Id)
        .OrderBy(c => c.Kind).ThenBy(c => c.Name);

    private string _name = "";
    private CategoryKind _kind;
    private Guid? _parentId;
    private string _icon = "shapes";
    private CategoryNecessity? _necessity;
    private string? _error;
    private bool _confirmDelete;

    protected override void OnInitialized()
    {
        if (Category is { } c)
        {
            _name = c.Name;
            _parentId = c.ParentId;
            _kind = c.Kind;
            _necessity = c.Necessity;
            // This is the icon shown in the picker. On save, a sub-category keeps its stored
            // IconKey rather than this value.
            _icon = Display.CategoryIcon(c.IconKey, c.Name);
        }
        else
        {
            _parentId = ParentId;
            _kind = Kind;
            // A new top-level expense row starts as Want. A new sub-category starts as null, which
            // reads as the parent's tag.
            _necessity = ParentId is null && Kind == CategoryKind.Expense ? CategoryNecessity.Want : null;
        }
    }

    private void OnParentChanged(ChangeEventArgs e)
    {
        _parentId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;
        // Detaching a row makes it top-level. Top-level expense rows get Want rather than staying
        // untagged, matching how a new one starts. A tag that is already set is left alone.
        if (_parentId is null && _necessity is null && EffectiveKind == CategoryKind.Expense)
            _necessity = CategoryNecessity.Want;
    }

    private async Task SaveAsync()
    {
        _error = null;
        try
        {
            // Necessity is kept only for expense rows; income and transfer rows always save it as
            // null, even if a tag was picked while the group was still Expense.
            var necessity = EffectiveKind == CategoryKind.Expense ? _necessity : null;

            // An icon is the category's own. Under one, it has none: the row
            // shows the parent's.
            var icon = _parentId is null ? _icon : Category?.IconKey;

            if (Category is { } existing)
                await Txns.UpdateCategoryAsync(Session.HouseholdId, existing.Id, _name, icon, EffectiveKind,
                    parentId: _parentId, necessity: necessity);
            else
                await Txns.AddCategoryAsync(Session.HouseholdId, _name, icon, EffectiveKind,
                    parentId: _parentId, necessity: necessity);

            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // The exception message is shown in the dialog and OnSaved is not raised, so the
            // dialog stays open for another try.
            _error = ex.Message;
        }
    }

    private async Task DeleteAsync()
    {
        if (Category is null) return;
        await Txns.DeleteCategoryAsync(Session.HouseholdId, Category.Id);
        await OnSaved.InvokeAsync();
    }

    private static string KindLabel(CategoryKind kind) => kind switch
    {
        CategoryKind.Income => "Income",
        CategoryKind.Transfer => "Transfer",
        _ => "Expenses",
    };
}
