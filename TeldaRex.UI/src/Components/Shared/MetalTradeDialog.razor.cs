/*
 * Loads one metal trade for the session's household into editable text fields and lets the user
 * save changes to it or delete it. Save and delete each call the service, then refresh valuations,
 * then raise OnSaved. Service errors are shown as the message in _error instead of being thrown.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Metals;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

public partial class MetalTradeDialog
{
    [Parameter, EditorRequired] public Guid TradeId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IMetalService Metals { get; set; } = default!;

    private MetalTradeView? _trade;
    private string _amount = "";
    private string _grams = "";
    private string _purity = "";
    private DateOnly _date;
    private TradeType _type;
    private string? _note;
    private bool _busy, _confirmDelete;
    private string? _error;

    private string Heading => _trade is null
        ? "Edit trade"
        : (_trade.Metal == Application.Metals.Metal.Gold ? "Gold" : "Silver") + " · " + _trade.AccountName;

    /// <summary>
    /// Dividing by this one removes trailing zeros, so 12.5000 shows as "12.5"; invariant culture
    /// keeps the dot as the decimal separator.
    /// </summary>
    private static string Plain(decimal d) => (d / 1.0000000000000000000000000000m).ToString(System.Globalization.CultureInfo.InvariantCulture);

    protected override async Task OnInitializedAsync()
    {
        _trade = await Metals.GetTradeAsync(Session.HouseholdId, TradeId);
        // A missing trade leaves every field at its default and shows only the message.
        if (_trade is null) { _error = "That trade is no longer there."; return; }
        _amount = Plain(_trade.AmountInr);
        _grams = Plain(_trade.Grams);
        _purity = _trade.Purity.Code;
        _date = _trade.Date;
        _type = _trade.Type;
        _note = _trade.Note;
    }

    /// <summary>
    /// Unparseable, zero or negative text all become 0, which CanSave treats as not entered; valid
    /// input is rounded to four places, so "3.14159" gives 3.1416.
    /// </summary>
    private static decimal Parse(string s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
            ? decimal.Round(d, 4)
            : 0m;

    private bool CanSave => Parse(_amount) > 0 && Parse(_grams) > 0;

    /// <summary>
    /// For example, an amount of 13000 over 2 grams gives 6500 a gram.
    /// </summary>
    private string RateLine => CanSave
        ? Money.Inr2(Parse(_amount) / Parse(_grams)) + " a gram"
        : "Enter the amount and the weight.";

    private async Task SaveAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            await Metals.UpdateAsync(Session.HouseholdId, TradeId, _date, _type, Parse(_amount), Parse(_grams), _note, _purity);
            await MarkAsync();
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task DeleteAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            await Metals.DeleteAsync(Session.HouseholdId, TradeId);
            await MarkAsync();
            await OnSaved.InvokeAsync();
        }
        catch (InvalidOperationException ex) { _error = ex.Message; _confirmDelete = false; }
        finally { _busy = false; }
    }

    private async Task MarkAsync()
    {
        // A failed refresh is ignored, so the save or delete still counts as done and OnSaved
        // still fires.
        try { await Metals.RefreshValuationsAsync(Session.HouseholdId); } catch { }
    }
}
