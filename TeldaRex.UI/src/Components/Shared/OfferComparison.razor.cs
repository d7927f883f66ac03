/*
 * Lays out loan offers side by side with a balance chart. Each time parameters arrive, it derives
 * one date range and peak balance across all offers. It then maps each offer's balance series into
 * a 600 by 140 polyline point string on that scale.
 */
using TeldaRex.Application.Loans;
using TeldaRex.App.Services;
using TeldaRex.Domain.Loans;
using Microsoft.AspNetCore.Components;

namespace TeldaRex.App.Components.Shared;

public partial class OfferComparison
{
    [Parameter, EditorRequired] public IReadOnlyList<OfferView> Offers { get; set; } = Array.Empty<OfferView>();

    [Parameter, EditorRequired] public OfferBest Best { get; set; } = default!;

    [Parameter] public EventCallback<OfferView> OnConvert { get; set; }

    [Parameter] public EventCallback<OfferView> OnEdit { get; set; }

    [Parameter] public EventCallback<OfferView> OnRemove { get; set; }

    // Every series is drawn on one scale so the lines compare: the axis runs from the
    // earliest to the latest date and up to the tallest balance of any of them.
    private DateOnly? _from, _to;

    private decimal _max;

    private const int W = 600, H = 140;

    protected override void OnParametersSet()
    {
        var all = Offers.SelectMany(o => o.Preview.Balance).ToList();
        _from = all.Count == 0 ? null : all.Min(p => p.Date);
        _to = all.Count == 0 ? null : all.Max(p => p.Date);
        // With no balance points, both dates stay null and the peak stays zero, so Points returns
        // an empty string.
        _max = all.Count == 0 ? 0 : all.Max(p => p.Balance);
    }

    private static string Colour(int i) => Palette.Series[i % Palette.Series.Length];

    private static string Pct(decimal? p) => p is null ? "—" : p == 0 ? "none" : $"{p:0.##}%";

    private string Points(OfferView o)
    {
        if (_from is not { } from || _to is not { } to || _max <= 0) return "";
        // A floor of one day avoids dividing by zero when every point falls on one date; those
        // points then all sit at x = 0.
        var span = Math.Max(1, to.DayNumber - from.DayNumber);
        // Invariant formatting keeps the dot as the decimal separator whatever the culture. y
        // counts down from H, so the peak balance lands at 6 and zero at 140.
        return string.Join(' ', o.Preview.Balance.Select(p => FormattableString.Invariant(
            $"{(p.Date.DayNumber - from.DayNumber) * (double)W / span:0.#},{H - (double)(p.Balance / _max) * (H - 6):0.#}")));
    }
}
