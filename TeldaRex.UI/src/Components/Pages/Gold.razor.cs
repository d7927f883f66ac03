using Microsoft.AspNetCore.Components;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Metals;
using TeldaRex.Application.Pricing;
using TeldaRex.Contracts;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// Live gold rates. Read from a public rate page and cached server-side — one request for the whole
/// app, not one per visitor — so this page reads the price API rather than a third party.
/// </summary>
public partial class Gold : ComponentBase
{
    private enum Karat { K24, K22, K18 }

    // The three karats traders and buyers actually price by.
    private static readonly Karat[] Karats = [Karat.K24, Karat.K22, Karat.K18];

    private GoldRatesDto? _rates;
    private SilverRatesDto? _silver;
    private IReadOnlyList<MetalHoldingView> _holdings = [];
    /// <summary>
    /// The selected karat drives the trend chart and its range label; the cards switch it.
    /// </summary>
    private Karat _karat = Karat.K24;
    private bool _loading;

    /// <summary>Net unrealised P&amp;L across all holdings, for the totals row.</summary>
    private decimal TotalUnrealized => _holdings.Sum(h => h.UnrealizedInr);

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Disables the Refresh button and, before the first load, shows the fetching message
        // instead of the error card.
        _loading = true;
        try
        {
            // Rates and holdings are independent, so they go out together.
            var rates = MetalApi.GetGoldRatesAsync();
            var silver = MetalApi.GetSilverRatesAsync();
            var holdings = MetalsSvc.GetHoldingsAsync(Session.HouseholdId);
            // All three must finish before any field is set; if one throws, the page keeps its
            // earlier rates and holdings.
            await Task.WhenAll(rates, silver, holdings);
            _rates = rates.Result;
            _silver = silver.Result;
            _holdings = holdings.Result;
            // Keep every holding's stored valuation in step with today's rate. Best-effort.
            try { await MetalsSvc.RefreshValuationsAsync(Session.HouseholdId); } catch { /* quotes came from the API; see RefreshValuationsAsync */ }
        }
        finally { _loading = false; }
    }

    /// <summary>Grams worn the honest way: 12.402 g, not 12.4.</summary>
    private static string Grams(decimal g) => g.ToString("0.####") + " g";

    // ---------------------------------------------------------- silver

    /// <summary>
    /// Today's silver move against the previous quote we hold for the metal; none when there is
    /// no earlier quote to compare with.
    /// </summary>
    private decimal? SilverDayChange() =>
        _silver is { Latest: { } l, Previous: { RatePerGram: not 0 } p }
            ? (l.RatePerGram - p.RatePerGram) / p.RatePerGram * 100
            : null;

    /// <summary>
    /// An empty list when silver has not loaded, so the chart can always be rendered.
    /// </summary>
    private IReadOnlyList<LineChart.Point> SilverPoints() =>
        _silver?.Series.Select(r => new LineChart.Point(r.Date.ToString("dd MMM"), r.RatePerGram)).ToList() ?? [];

    /// <summary>
    /// Anything other than 24K or 18K falls through to the 22K rate, so a new Karat member reads
    /// 22K until it gets its own arm here.
    /// </summary>
    private static decimal RateFor(GoldRateDto r, Karat k) => k switch
    {
        Karat.K24 => r.Rate24K,
        Karat.K18 => r.Rate18K,
        _ => r.Rate22K,
    };

    /// <summary>Day-on-day change for a karat, against the previous run of the same metal.</summary>
    private decimal? DayChange(Karat k)
    {
        // Both quotes must exist to compare; with no previous quote the card shows no change arrow
        // rather than a zero.
        if (_rates?.Latest is not { } latest || _rates.Previous is not { } prev) return null;
        var before = RateFor(prev, k);
        // A zero previous rate gives no change instead of dividing by zero. Example: 7,000 to
        // 7,070 is (70 / 7,000) × 100 = 1%.
        return before == 0 ? null : (RateFor(latest, k) - before) / before * 100;
    }

    private IReadOnlyList<LineChart.Point> TrendPoints() =>
        _rates?.Series.Select(r => new LineChart.Point(r.Date.ToString("dd MMM"), RateFor(r, _karat))).ToList() ?? [];

    private string RangeLabel()
    {
        // Min and Max throw on an empty list, so an empty or missing series gives no range label.
        if (_rates?.Series is not { Count: > 0 }) return "";
        var values = _rates.Series.Select(r => RateFor(r, _karat)).ToList();
        return $"{Money.Inr0(values.Min())} – {Money.Inr0(values.Max())}";
    }

    private static string KaratLabel(Karat k) => k switch { Karat.K24 => "24K", Karat.K18 => "18K", _ => "22K" };
    private static string KaratColor(Karat k) => k switch { Karat.K24 => "#F5C044", Karat.K18 => "#C98A3A", _ => "#E5A93B" };

    /// <summary>Metal and purity, e.g. "Gold 24K", with today's rate per gram when known.</summary>
    private static string PurityLine(MetalHoldingView h)
    {
        var metal = h.Metal == Metal.Gold ? "Gold" : "Silver";
        // Several purities is an account built over the years; name each stack rather than
        // collapsing it to one label that can only be wrong.
        if (h.Purities.Count > 1)
            return $"{metal} " + string.Join(" + ", h.Purities.Select(p => $"{p.Purity.Code} {p.Grams:0.###} g"));
        // With no purity recorded, gold is labelled 24K and silver 999.
        var code = h.Purities.Count == 1 ? h.Purities[0].Purity.Code : h.Metal == Metal.Gold ? "24K" : "999";
        return $"{metal} {code}" + (h.Rate.IsKnown ? $" · {Money.Inr0(h.Rate.PerGram)}/g today" : " · rate unavailable");
    }
}
