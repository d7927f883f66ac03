using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Pricing;
using TeldaRex.Contracts;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Find any listed security or mutual fund by what the user types, filling in its full name and
/// its exchange from the listing that is picked.
///
/// The suggestions are the live reference data search; a moment's pause (so a run of keystrokes
/// is one request, not one per letter) cancels whatever is still in flight the moment the next
/// keystroke arrives.
/// </summary>
public partial class SecurityPicker : IDisposable
{
    [Inject] private IPriceClient Prices { get; set; } = default!;

    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>A listing chosen from the suggestions.</summary>
    [Parameter] public EventCallback<SecurityListingDto> OnPicked { get; set; }

    /// <summary>
    /// Fires on change and when a suggestion is picked, for somewhere that has to notice the user
    /// actually committed, not just that a letter went in.
    /// </summary>
    [Parameter] public EventCallback OnCommitted { get; set; }

    /// <summary>Narrows the stock search to one market.</summary>
    [Parameter] public string? Market { get; set; }

    /// <summary>Which reference data to suggest from: listed securities or the fund register.</summary>
    [Parameter] public Kind Lookup { get; set; }

    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string InputClass { get; set; } = "";
    [Parameter] public string AriaLabel { get; set; } = "Ticker or company";

    public enum Kind { Stocks, Funds }

    private IReadOnlyList<SecurityListingDto> _results = Array.Empty<SecurityListingDto>();
    private int _active = -1;
    private bool _open;
    private CancellationTokenSource? _pending;

    private async Task OnInput(ChangeEventArgs e)
    {
        Value = e.Value?.ToString() ?? "";
        await ValueChanged.InvokeAsync(Value);

        _pending?.Cancel();
        var query = Value.Trim();
        // Under two trimmed characters nothing is searched and the list closes; the earlier
        // request is already cancelled.
        if (query.Length < 2) { Close(); return; }

        // The local copy lets this call check its own source after awaits, even once a later
        // keystroke has replaced _pending.
        var cts = _pending = new CancellationTokenSource();
        try
        {
            await Task.Delay(220, cts.Token);
            // Fund results are capped at twelve and mapped to listings with fixed exchange,
            // country and currency, and no ETF flag.
            var found = Lookup == Kind.Funds
                ? (await Prices.SearchSchemesAsync(query, cts.Token)).Take(12)
                      .Select(s => new SecurityListingDto(s.SchemeCode, s.SchemeName, "AMFI", "IN", "INR",
                          s.IsinGrowth, false)).ToList()
                : await Prices.SearchSecuritiesAsync(query, Market, cts.Token);
            // A cancellation arriving after the search returned would otherwise let stale results
            // overwrite newer ones.
            if (cts.IsCancellationRequested) return;
            _results = found;
            // The first suggestion starts highlighted so Enter picks it straight away; -1 means
            // nothing to pick.
            _active = found.Count > 0 ? 0 : -1;
            _open = found.Count > 0;
        }
        catch (OperationCanceledException) { /* superseded by a later keystroke */ }
    }

    private Task OnChange(ChangeEventArgs e)
    {
        Value = e.Value?.ToString() ?? "";
        return OnCommitted.InvokeAsync();
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (!_open || _results.Count == 0) return;
        switch (e.Key)
        {
            // Arrow keys wrap around: down from the last goes to the first, up from the first to
            // the last.
            case "ArrowDown": _active = (_active + 1) % _results.Count; break;
            case "ArrowUp": _active = (_active - 1 + _results.Count) % _results.Count; break;
            case "Enter" when _active >= 0: await PickAsync(_results[_active]); break;
            case "Escape": Close(); break;
        }
    }

    private async Task PickAsync(SecurityListingDto listing)
    {
        // Cancels any pending search so its results cannot reopen the list after the pick.
        _pending?.Cancel();
        Close();
        // The field takes the listing's symbol, then callers hear ValueChanged, OnPicked and
        // OnCommitted in that order.
        Value = listing.Symbol;
        await ValueChanged.InvokeAsync(Value);
        await OnPicked.InvokeAsync(listing);
        await OnCommitted.InvokeAsync();
    }

    private async Task OnBlur()
    {
        // A beat, so a click on a suggestion still lands before the list goes.
        await Task.Delay(180);
        Close();
    }

    private void Close()
    {
        _open = false;
        _results = Array.Empty<SecurityListingDto>();
        _active = -1;
    }

    /// <summary>
    /// Cancelling stops a pending delay or search from touching the component after it is gone.
    /// </summary>
    public void Dispose() => _pending?.Cancel();
}
