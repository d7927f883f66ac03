using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.StockPlans;
using TeldaRex.Contracts;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;
using Microsoft.AspNetCore.Components; namespace TeldaRex.App.Components.Pages;

public partial class Investments : IDisposable
{
    [Inject] private RefreshBus Refresh { get; set; } = null!;
    [Inject] private IAccountService AccountsSvc { get; set; } = null!;
    [Inject] private PersonView View { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IPriceClient Prices { get; set; } = null!;
    [Inject] private SectorAllocationService Sectors { get; set; } = null!;
    [Inject] private PortfolioAnalyticsService Portfolio { get; set; } = null!;
    [Inject] private TeldaRex.Application.Analytics.EquityQueryService Equities { get; set; } = null!;

    private bool _loading = true;
    private IReadOnlyList<HoldingView> _holdings = Array.Empty<HoldingView>();
    private Dictionary<string, EquityQuoteDto> _quotes = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<SectorSlice> _sectorsIndia = Array.Empty<SectorSlice>();
    private IReadOnlyList<SectorSlice> _sectorsIntl = Array.Empty<SectorSlice>();
    private PortfolioSummary? _summary;
    private decimal _indiaValue, _intlValue;
    private int _accountCount;
    private string _search = "";
    private HoldingFilter _filter = HoldingFilter.All;
    private bool _personal;

    /// <summary>Which part of Investments this page is showing: the holdings, or the employer grants.</summary>
    [Parameter] public MarketPart Part { get; set; }

    /// <summary>A vest for the grants panel to open.</summary>
    [Parameter] public Guid? VestId { get; set; }

    /// <summary>The household's vesting plans not yet finished, per holding key: hangers under their row.</summary>
    private Dictionary<string, List<Unvested>> _unvested = new();

    /// <summary>One Vest of one grant, as dropped into a holding's Unvested hanger.</summary>
    private sealed record Unvested(GrantView Grant, VestView Vest, decimal Units);

    /// <summary>
    /// Holdings and grants share this key: account id in "N" form, a bar, then the symbol.
    /// GrantsLoaded builds the same string by hand, so both must change together or the unvested
    /// hangers stop matching their rows.
    /// </summary>
    private static string LotKey(HoldingView h) => $"{h.AccountId:N}|{h.Symbol}";

    /// <summary>The hanger a grant leaves under its own holding until it has vested.</summary>
    private List<Unvested>? UnvestedOf(HoldingView h) =>
        _unvested.GetValueOrDefault(LotKey(h));

    /// <summary>
    /// Only unvested vests of active grants are kept, earliest vest first within each holding. Each
    /// call replaces the whole map.
    /// </summary>
    private void GrantsLoaded(IReadOnlyList<GrantView> grants) => _unvested = grants
        .Where(g => g.Status == GrantStatus.Active)
        .SelectMany(g => g.Vests.Where(v => v.Status == VestStatus.Scheduled)
            .Select(v => new Unvested(g, v, v.Units)))
        .GroupBy(u => $"{u.Grant.AccountId:N}|{u.Grant.Symbol}")
        .ToDictionary(x => x.Key, x => x.OrderBy(u => u.Vest.Date).ToList());

    /// <summary>The lots of each holding whose row is open, by holding key.</summary>
    private readonly Dictionary<string, IReadOnlyList<OpenLotView>> _openLots = new();

    /// <summary>Opens or closes a holding's lots, fetching them the first time it opens.</summary>
    private async Task ToggleLotsAsync(HoldingView h)
    {
        var key = LotKey(h);
        // A second click finds the key and closes the row without fetching. A row closed while its
        // fetch is in flight is put back open when that fetch completes.
        if (_openLots.Remove(key)) return;
        _openLots[key] = null!;                       // marks it open, with nothing to show yet
        StateHasChanged();

        // Null in the dictionary means open but still loading, and the markup shows "Loading
        // lots…" for it. A failed fetch stores an empty list, so the row reads "No open lots." and
        // does not stay on loading.
        try { _openLots[key] = await Equities.GetOpenLotsAsync(Session.HouseholdId, h.AccountId, h.Symbol); }
        catch { _openLots[key] = Array.Empty<OpenLotView>(); }
    }

    /// <summary>What a holding's lots are stamped with: an Add transaction's id, or the grant and its vest.</summary>
    private static string LotLabel(OpenLotView lot)
    {
        var id = lot.LotId;
        // Lots whose id starts with "tx:" or holds a '#' come from transactions and show a dash;
        // every other id goes to StockPlanLots.Label.
        var ofTransaction = id.StartsWith("tx:", StringComparison.Ordinal) || id.Contains('#');
        return ofTransaction ? "—" : StockPlanLots.Label(id);
    }

    private async Task HoldingsChangedAsync()
    {
        // Clearing closes every open row, so lots are fetched again the next time a row is opened.
        _openLots.Clear();                // those lots were about to change, so show them again afterwards
        await LoadAsync();
    }

    private enum HoldingFilter { All, India, International, MutualFunds }

    public enum MarketPart { Holdings, StockPlans }

    protected override async Task OnInitializedAsync()
    {
        // The reload is set before the first load so a refresh request during that load still
        // reaches this page. Dispose clears it along with the person handler.
        Refresh.SetReload(LoadAsync);
        View.Changed += OnPersonChanged;
        await LoadAsync();
    }

    /// <summary>
    /// The person change can fire outside the renderer, so the reload goes through InvokeAsync. The
    /// task is dropped, so a failed load is not seen here.
    /// </summary>
    private void OnPersonChanged() => _ = InvokeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        // a hard refresh keeps what is on screen until the new load lands, so there is no empty flash
        _loading = _holdings.Count == 0;

        var householdId = Session.HouseholdId;
        try
        {
            var holdingsTask = Equities.GetHoldingsAsync(householdId);
            var summaryTask = Portfolio.GetSummaryAsync(householdId);
            var indiaTask = Sectors.GetAsync(householdId, EquityMarket.India);
            var intlTask = Sectors.GetAsync(householdId, EquityMarket.International);
            // The four queries run together. If any of them throws, the finally block still clears
            // the loading flag and the earlier data stays.
            await Task.WhenAll(holdingsTask, summaryTask, indiaTask, intlTask);

            _holdings = holdingsTask.Result.OrderByDescending(h => h.MarketValueInr).ToList();
            _summary = summaryTask.Result;
            _sectorsIndia = indiaTask.Result.Slices;
            _sectorsIntl = intlTask.Result.Slices;

            // Investments looks at one person, so the KPIs and the sectors do too. XIRR and the
            // tax years come back for the whole household, so they are not shown for one person.
            _personal = View.For(householdId) is not null;
            // For one person the household summary is swapped for one built from their own
            // holdings. XIRR stays null and the tax years stay empty because those figures cover
            // the whole household.
            if (_personal)
            {
                var me = View.For(householdId);
                var accounts = await AccountsSvc.ListAsync(householdId);
                var theirs = accounts.Where(a => a.MemberId == me)
                    .Select(a => a.Id).ToHashSet();
                _holdings = _holdings.Where(h => theirs.Contains(h.AccountId)).ToList();

                var invested = _holdings.Sum(h => h.InvestedInr);
                var value = _holdings.Sum(h => h.MarketValueInr);
                _summary = new PortfolioSummary(invested, value, value - invested,
                    0m, null, Array.Empty<TaxYearSummary>());
                // The household sector figures are replaced with a split rebuilt from the filtered
                // holdings, so they match the KPIs above.
                _sectorsIndia = SectorsFor(false);
                _sectorsIntl = SectorsFor(true);
            }

            _accountCount = _holdings.Select(h => h.AccountId).Distinct().Count();
            _indiaValue = _holdings.Where(h => !h.IsForeign).Sum(h => h.MarketValueInr);
            _intlValue = _holdings.Where(h => h.IsForeign).Sum(h => h.MarketValueInr);

            try
            {
                // A failed quote call keeps the previous quotes, and the rows fall back to value
                // divided by quantity for the last price.
                var quotes = await Prices.GetEquitiesAsync(_holdings.Select(h => h.Symbol).Distinct().ToArray());
                _quotes = quotes.ToDictionary(q => q.Symbol, q => q, StringComparer.OrdinalIgnoreCase);
            }
            catch { /* prices are best effort */ }
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private List<HoldingView> Filtered => _holdings
        .Where(h => _filter switch
        {
            HoldingFilter.India => !h.IsForeign && h.Kind != SecurityKind.MutualFund,
            HoldingFilter.International => h.IsForeign,
            HoldingFilter.MutualFunds => h.Kind == SecurityKind.MutualFund,
            _ => true,
        })
        .Where(h => string.IsNullOrWhiteSpace(_search)
            || h.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || h.Symbol.Contains(_search, StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// With nothing held the bar shows 100% India rather than dividing by zero. For example, 300
    /// and 100 give 75.
    /// </summary>
    private int IndiaPct => _indiaValue + _intlValue > 0
        ? (int)Math.Round(_indiaValue / (_indiaValue + _intlValue) * 100m) : 100;

    private string Subtitle => _summary is { HasHoldings: true } s
        ? $"{_holdings.Count} holdings · {Money.Compact(s.MarketValue)} at latest prices"
        : "Performance and composition of your market holdings.";

    private string FyLabel
    {
        get
        {
            var fy = TaxBucketCalculator.FinancialYearOf(DateOnly.FromDateTime(DateTime.Today));
            // The two-digit suffix wraps at the century: a year of 2099 gives "FY 99–0".
            return $"FY {fy % 100}–{(fy + 1) % 100}";
        }
    }

    private string TaxSubline
    {
        get
        {
            var fy = TaxBucketCalculator.FinancialYearOf(DateOnly.FromDateTime(DateTime.Today));
            var year = _summary?.TaxYears.FirstOrDefault(y => y.FyStartYear == fy);
            return year is { }
                ? $"LTCG {Money.Compact(year.EquityLtcg)} · STCG {Money.Compact(year.EquityStcg)}"
                : "no sales this FY";
        }
    }

    /// <summary>
    /// Symbols of up to two characters are used whole, so the slice below never runs past the end.
    /// </summary>
    private static string Mark(string symbol) =>
        symbol.Length <= 2 ? symbol.ToUpperInvariant() : symbol[..2].ToUpperInvariant();

    /// <summary>The sector split for one market, rebuilt over the person's own holdings.</summary>
    private IReadOnlyList<SectorSlice> SectorsFor(bool foreign) => _holdings
        .Where(h => h.IsForeign == foreign)
        .GroupBy(h => h.Sector ?? "Other Sectors")
        .Select(g => new SectorSlice(g.Key, g.Sum(h => h.MarketValueInr), g.Count()))
        .OrderByDescending(x => x.ValueInr)
        .ToList();

    private static string DayClass(double? day) => day switch
    {
        > 0 => "gain",
        < 0 => "loss",
        _ => "flat",
    };

    public void Dispose()
    {
        Refresh.ClearReload(LoadAsync);
        View.Changed -= OnPersonChanged;
    }
}
