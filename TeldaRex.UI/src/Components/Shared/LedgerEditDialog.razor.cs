/*
 * Code-behind for a dialog that loads one ledger row by household, source and id and copies its
 * values into editable string fields. It then writes an edit or a delete back through the ledger
 * edit service. OnInitializedAsync must fill _view before SaveAsync does anything. Save and delete
 * both hold _busy while the call runs, show service errors through _error, and raise OnSaved only
 * after the write succeeds.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Edit or remove one ledger row. The <see cref="LedgerSource"/> and
/// <see cref="EntryId"/> name the row. Imported rows are locked for amount,
/// date and direction, because the bank's copy stands; everything else about
/// them can still change.
/// </summary>
public partial class LedgerEditDialog : ComponentBase
{
    /// <summary>
    /// A change event with no value yields an empty string rather than null.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Invariant text for an input, with trailing zeros dropped.
    /// </summary>
    private static string Plain(decimal d) => (d / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Unparsable, zero or negative text all come back as 0, so typing "-5" gives 0 rather than
    /// flipping direction. NumberStyles.Number accepts group separators, so "1,234.5" gives 1234.5.
    /// </summary>
    private static decimal Parse(string s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 0m;

    /// <summary>
    /// Source and EntryId are passed unchanged to every load, update and delete call.
    /// </summary>
    [Parameter, EditorRequired] public LedgerSource Source { get; set; }
    [Parameter, EditorRequired] public Guid EntryId { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Called once a change or a delete has been written.</summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ITransactionService Txns { get; set; } = null!;
    [Inject] private ILedgerEditService Edits { get; set; } = null!;

    private LedgerEditView? _view;
    private IReadOnlyList<CategoryDto> _categories = [];

    private string _desc = null!;
    private string _note = null!;
    private string? _category;
    private DateOnly _date;
    private string _amount = "";
    private string _qty = "";
    private string _price = "";
    private string _fees = "";
    private bool _in;
    private bool _busy;
    private bool _confirmDelete;
    private string? _error;

    /// <summary>
    /// Managed rows are owned by another record, so the dialog only links there through GoToSource.
    /// </summary>
    private string Heading => _view is null ? "Edit transaction" : _view.Kind switch
    {
        LedgerEditKind.Transfer => $"Transfer · {_view.OwnerName}",
        LedgerEditKind.Trade => $"Trade · {_view.OwnerName}",
        LedgerEditKind.Managed => "Recorded elsewhere",
        _ => _view.OwnerName,
    };

    /// <summary>
    /// Transfer wording takes priority over imported wording; with no view loaded the generic
    /// question is used.
    /// </summary>
    private string DeleteQuestion =>
        _view?.Kind == LedgerEditKind.Transfer ? "Delete both sides of this transfer?"
        : (_view?.Imported ?? false) ? "Delete it? Importing the statement again brings it back."
        : "Delete this transaction?";

    protected override async Task OnInitializedAsync()
    {
        _view = await Edits.GetAsync(Session.HouseholdId, Source, EntryId);
        // When the row is missing, the edit fields keep their defaults and SaveAsync returns early
        // because _view is null.
        if (_view is null) { _error = "That transaction is no longer there."; return; }

        // Categories are fetched only for cash rows; the list stays empty for other kinds.
        if (_view.Kind == LedgerEditKind.Cash)
            _categories = await Txns.ListCategoriesAsync(Session.HouseholdId);

        // The sign is kept in _in and the field shows only the magnitude, so an amount of -12.50
        // gives _in false and _amount "12.5".
        _in = _view.Amount >= 0;
        _amount = Plain(Math.Abs(_view.Amount));
        _qty = Plain(_view.Quantity);
        _price = Plain(_view.Price);
        _fees = Plain(_view.Fees);
        _desc = _view.Description;
        _note = _view.Note;
        _category = _view.CategoryId?.ToString();
        _date = _view.Date;
    }

    private void GoToSource()
    {
        var route = _view?.ManagedRoute;
        // Rows without a managed route make this a no-op.
        if (route is not null) Nav.NavigateTo(route);
    }

    private async Task SaveAsync()
    {
        if (_view is null) return;
        _error = null; _busy = true;
        try
        {
            var amount = Parse(_amount);
            // Only cash rows take their sign from the direction toggle; other kinds send the
            // parsed non-negative amount as it is.
            var signed = _view.Kind == LedgerEditKind.Cash
                ? (_in ? amount : -amount)
                : amount;
            // For a dividend, the typed amount is sent as the quantity, and price and fees are
            // sent as zero.
            var isDividend = _view.TradeType is TradeType.Dividend;

            var edit = new LedgerEdit(
                _date,
                signed,
                _desc ?? "",
                Guid.TryParse(_category, out var c) ? c : null,
                _note,
                isDividend ? amount : Parse(_qty),
                isDividend ? 0 : Parse(_price),
                isDividend ? 0 : Parse(_fees)
            );

            await Edits.UpdateAsync(Session.HouseholdId, Source, EntryId, edit);
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task DeleteAsync()
    {
        _error = null; _busy = true;
        try
        {
            await Edits.DeleteAsync(Session.HouseholdId, Source, EntryId);
            await OnSaved.InvokeAsync();
        }
        catch (InvalidOperationException ex) { _error = ex.Message; _confirmDelete = false; }
        finally { _busy = false; }
    }
}
