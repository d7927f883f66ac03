using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Assistant;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Application.Savings;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>One place to see and work with every rupee that moved: cash, metal and trades — a single
/// chronological ledger view.</summary>
[Route("/transactions")]
public partial class Transactions : ComponentBase, IDisposable
{
    bool _filtersOpen;
    List<AssetClass> _tabs = new();
    List<LedgerEntry> _entries = new();
    List<CategoryDto> _categories = new();
    List<SavingsGoalDto> _goals = new();
    List<AccountSummary> _accounts = new();
    List<ManualAssetView> _manualAssets = new();

    // Filters. "" rather than null so the native unfiltered option has a real value to bind.
    string _ownerFilter = "";
    string _categoryFilter = "";
    string _search = "";
    AssetClass? _tab;
    AssetAllocation? _alloc;

    LedgerDirection _direction;
    // How many day groups are rendered; "Show older" pages further back.
    int _daysShown = DaysPerPage;
    const int DaysPerPage = 30;
    decimal? _amtMin, _amtMax;

    List<ScheduledTransactionDto> _scheduled = new();
    // Which button the scope sheet starts on. ExactDescription is the gentler default — the merchant widening is the
    // one that deserves a deliberate press.
    CategoryMatchScope _scopeChoice = CategoryMatchScope.ExactDescription;

    bool _showImport;
    bool _showAdd;
    // How many months the list reaches back; 0 means all time.
    int _periodMonths = 6;
    // Exact from + to (overrides the period picker when both are set). The sidebar's date filter links here.
    DateOnly? _rangeFrom, _rangeTo;
    bool _busy;
    // Which mode the add panel opens on — set from the ?mode= handoff.
    string? _addMode;
    // Reply to the last category apply. Transient: a confirmation under the toolbar would shove the
    // ledger down the page, so this lives as a toast instead.
    string? _scopeResult;
    bool _disposed;
    // Set by ApplyQueryFlags when a query handoff moves the search or range; the caller awaits the load.
    bool _needsLoad;

    // The categorisation sheet: opened after a manual change, waits on an answer rather than committing.
    CategoryEditPreview? _scope;
    Guid? _scopeCategoryId;
    string? _scopeCategoryName;
    Guid _scopeTransactionId;
    bool _scopeShowSamples;
    bool _scopeBusy;

    static readonly AssetClass[] Order = new[]
    {
        AssetClass.Cash, AssetClass.MutualFund, AssetClass.EquityIndia, AssetClass.EquityInternational,
        AssetClass.DigitalGold, AssetClass.DigitalSilver, AssetClass.RealEstate, AssetClass.FixedIncome,
        AssetClass.Retirement, AssetClass.Insurance, AssetClass.Other,
    };

    protected override async Task OnInitializedAsync()
    {
        await Txns.EnsureDefaultCategoriesAsync(Session.HouseholdId);
        _categories = (await Txns.ListCategoriesAsync(Session.HouseholdId)).ToList();
        _scheduled = (await Scheduled.ListAsync(Session.HouseholdId)).Where(s => s.IsPending).ToList();
        _accounts = (await Accounts.ListAsync(Session.HouseholdId)).ToList();
        _manualAssets = (await AssetsSvc.ListAsync(Session.HouseholdId)).ToList();
        _goals = (await Goals.GetSummaryAsync(Session.HouseholdId)).Goals.ToList();

        // The tab bar only shows what the household actually holds.
        var held = new HashSet<AssetClass>();
        foreach (var a in _accounts) held.Add(a.AssetClass);
        foreach (var m in _manualAssets) held.Add(m.AssetClass);

        // Order fixes the tab sequence; a held class missing from Order never gets a tab.
        _tabs = Order.Where(held.Contains).ToList();

        Nav.LocationChanged += OnLocationChanged;
        AddFlow.Saved += OnSomethingSaved;
        View.Changed += OnPersonChanged;
        // Query flags are read after the subscriptions exist, and before the first load, so a ?q
        // or ?from&to link decides what that load fetches.
        ApplyQueryFlags();
        _needsLoad = false;
        await LoadAsync();
        // Renders the ledger before the allocation call returns, so the list does not wait on the
        // summary tiles; _alloc is null until then and the tiles stay hidden.
        StateHasChanged();
        _alloc = await Alloc.GetAllocationAsync(Session.HouseholdId);
    }

    // The sidebar and bottom add-menu link here with ?from=&to= or ?q=; react when already on this page
    // instead of only applying the query on the next full navigation.
    void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(async () =>
    {
        try
        {
            ApplyQueryFlags();
            if (_needsLoad)
            {
                _needsLoad = false;
                await LoadAsync();
            }
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    });

    // Query-string handoffs into this screen:
    // - add=1 opens the add flow (or the grid panel with grid=1) and strips the flags with a replace-navigate.
    // - import=1 opens the import flow.
    // - q / from / to narrow the ledger to the clicked merchant or date range.
    void ApplyQueryFlags()
    {
        if (QueryValue("import") == "1") _showImport = true;

        if (QueryValue("add") == "1")
        {
            var mode = QueryValue("mode");
            if (QueryValue("grid") == "1")
            {
                _showAdd = true;
                _addMode = mode;
            }
            else
            {
                AddFlow.Open(mode);
            }
            // Replacing the history entry drops add=1 from the address, so a refresh or back step
            // does not open the add flow a second time.
            Nav.NavigateTo("transactions", replace: true);
        }

        var q = QueryValue("q");
        // Comparing with the current search keeps a repeated location change from resetting the
        // period and reloading each time.
        if (!string.IsNullOrEmpty(q) && q != _search)
        {
            _search = q;
            // Wide back then so pinning the whole statement actually finds older rows.
            _periodMonths = 0;
            _needsLoad = true;
        }

        // Both dates must parse as yyyy-MM-dd; a single date or a malformed one leaves the current
        // range untouched. Reversed dates are swapped, so from=2024-03-31&to=2024-03-01 becomes 1
        // Mar to 31 Mar.
        if (TryQueryDate("from") is { } rf && TryQueryDate("to") is { } rt)
        {
            var a = rf <= rt ? rf : rt;
            var b = rf <= rt ? rt : rf;
            // Reload only when the range actually moves, since this runs again on every location
            // change, including the replace-navigates this method triggers.
            if (a != _rangeFrom || b != _rangeTo)
            {
                _rangeFrom = a;
                _rangeTo = b;
                _needsLoad = true;
            }
        }
    }

    void OnPersonChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    // The person switch names accounts; scheduled rows follow the account they'll post to.
    IEnumerable<ScheduledTransactionDto> ScheduledShown
    {
        get
        {
            if (View.For(Session.HouseholdId) is not { } who) return _scheduled;
            return _scheduled.Where(b =>
                _accounts.Any(a => a.Id == b.AccountId && a.MemberId == who));
        }
    }

    // Only the subscriptions need releasing; the scoped services die with the page.
    public void Dispose()
    {
        View.Changed -= OnPersonChanged;
        Nav.LocationChanged -= OnLocationChanged;
        AddFlow.Saved -= OnSomethingSaved;
        _disposed = true;
    }

    void OnSomethingSaved() => InvokeAsync(async () =>
    {
        await ReloadAfterChangeAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Cash or no tab opens the default mode. A class with accounts that is not a trade or metal
    /// class opens "entry"; one held only as manual assets opens "asset".
    /// </summary>
    string? ModeForTab() => _tab is null or AssetClass.Cash
        ? null
        : _tab is AssetClass.MutualFund or AssetClass.EquityIndia or AssetClass.EquityInternational
            ? "trade"
            : _tab is AssetClass.DigitalGold or AssetClass.DigitalSilver ? "metal"
            : _accounts.Any(a => a.AssetClass == _tab) ? "entry" : "asset";

    string? QueryValue(string key)
    {
        var query = new Uri(Nav.Uri).Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx < 0) continue;
            if (string.Equals(Uri.UnescapeDataString(pair[..idx]), key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pair[(idx + 1)..]);
        }
        return null;
    }

    void CloseAdd()
    {
        _showAdd = false;
        _addMode = null;
    }

    // Explicit range wins over the period picker (?from=&to= from date links).
    DateOnly From => _periodMonths > 0 ? DateOnly.FromDateTime(DateTime.Today).AddMonths(-_periodMonths) : new DateOnly(1, 1, 1);
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    DateOnly EffectiveFrom => _rangeFrom ?? From;
    /// <summary>
    /// Without an explicit range the window ends today, so rows dated in the future are not
    /// requested.
    /// </summary>
    DateOnly EffectiveTo => _rangeTo ?? Today;

    DateOnly? TryQueryDate(string key)
    {
        var query = new Uri(Nav.Uri).Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx < 0) continue;
            if (!string.Equals(Uri.UnescapeDataString(pair[..idx]), key, StringComparison.OrdinalIgnoreCase)) continue;
            if (DateOnly.TryParseExact(Uri.UnescapeDataString(pair[(idx + 1)..]), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d;
        }
        return null;
    }

    async Task ClearRangeAsync()
    {
        _rangeFrom = _rangeTo = null;
        Nav.NavigateTo("transactions", replace: false);
        await LoadAsync();
    }

    async Task OnPeriodChangedAsync()
    {
        _rangeFrom = _rangeTo = null;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        var ownerId = Guid.TryParse(_ownerFilter, out var o) ? o : (Guid?)null;
        // "uncategorized" is not a Guid, so it is sent as no category and narrowed after the
        // fetch; an unparsable value also falls back to all categories.
        var categoryId = _categoryFilter is "" or "uncategorized"
            ? (Guid?)null
            : Guid.TryParse(_categoryFilter, out var c) ? c : (Guid?)null;

        // The ledger is capped at 1000 rows per load; the footer reads this same number to say
        // only the most recent 1000 are shown, so change both together.
        var all = await Ledger.GetAsync(Session.HouseholdId, _tab, ownerId, categoryId, _direction,
            _search, EffectiveFrom, EffectiveTo, 1000);

        // The query key covers what's typed; "uncategorized" is a filter the key can't express, so it
        // post-filters like the amount range does.
        _entries = (_categoryFilter == "uncategorized" ? all.Where(e => e.Source == LedgerSource.Cash && e.CategoryId is null) : all).ToList();

        // The person switch names accounts; entries of household-owned assets drop out.
        if (View.For(Session.HouseholdId) is { } who)
        {
            var theirs = _accounts.Where(a => a.MemberId == who).Select(a => a.Id).ToHashSet();
            _entries = _entries.Where(e => theirs.Contains(e.OwnerId)).ToList();
        }

        Assistant.SetPage(new PageContext(
            Page: "Transactions",
            Account: ownerId is { } oid ? OwnerOptions().FirstOrDefault(x => x.Id == oid).Name : null,
            From: EffectiveFrom,
            To: EffectiveTo,
            Detail: string.IsNullOrWhiteSpace(_search) ? null : $"search “{_search.Trim()}”"));
    }

    async Task SwitchTab(AssetClass? tab)
    {
        _tab = tab;
        _ownerFilter = "";
        await LoadAsync();
    }

    // Account-backed classes list their accounts; the rest list manual holdings.
    IEnumerable<(Guid Id, string Name)> OwnerOptions()
    {
        if (_tab is null)
            return _accounts.Select(a => (a.Id, a.Name)).Concat(_manualAssets.Select(m => (m.Id, m.Name)));
        // These classes are account-backed; their owner options come from accounts, and every
        // other class lists manual holdings.
        if (_tab is AssetClass.Cash or AssetClass.MutualFund or AssetClass.EquityIndia or AssetClass.EquityInternational
            or AssetClass.DigitalGold or AssetClass.DigitalSilver)
            return _accounts.Where(a => a.AssetClass == _tab).Select(a => (a.Id, a.Name));
        return _manualAssets.Where(m => m.AssetClass == _tab).Select(m => (m.Id, m.Name));
    }

    List<IGrouping<DateOnly, Row>> Days => AllRows().GroupBy(r => r.Date).OrderByDescending(g => g.Key).ToList();

    /// <summary>
    /// Search, period and amount are not counted, so the badge covers only the three pickers hidden
    /// on narrow screens.
    /// </summary>
    int ActiveFilters => (!string.IsNullOrEmpty(_ownerFilter) ? 1 : 0)
        + (!string.IsNullOrEmpty(_categoryFilter) ? 1 : 0)
        + (_direction != LedgerDirection.All ? 1 : 0);

    bool HasActiveFilters => ActiveFilters > 0 || !string.IsNullOrWhiteSpace(_search) || _amtMin is not null || _amtMax is not null;

    // The amount range is applied here rather than in the query.
    List<LedgerEntry> FilteredEntries() => _entries
        .Where(e => (_amtMin is not { } mn || Math.Abs(e.AmountInr) >= mn)
                 && (_amtMax is not { } mx || Math.Abs(e.AmountInr) <= mx))
        .ToList();

    decimal MoneyIn => FilteredEntries().Where(e => e.AmountInr > 0).Sum(e => e.AmountInr);
    /// <summary>
    /// MoneyOut is a sum of negatives, so it is zero or below.
    /// </summary>
    decimal MoneyOut => FilteredEntries().Where(e => e.AmountInr < 0).Sum(e => e.AmountInr);

    async Task ClearFiltersAsync()
    {
        _search = "";
        _ownerFilter = "";
        _categoryFilter = "";
        _direction = LedgerDirection.All;
        _amtMin = _amtMax = null;
        // Clearing the range also navigates away from any from/to query, and it reloads on its
        // own, so the extra load is skipped.
        if (_rangeFrom is not null) { await ClearRangeAsync(); return; }
        await LoadAsync();
    }

    string OwnerFilterName() => OwnerOptions().FirstOrDefault(x => x.Id.ToString() == _ownerFilter).Name ?? "Account";
    string CategoryFilterName() => _categoryFilter == "uncategorized"
        ? "Uncategorized"
        : _categories.FirstOrDefault(x => x.Id.ToString() == _categoryFilter)?.Name ?? "Category";

    string PeriodLabel()
    {
        if (_rangeFrom is { } rf && _rangeTo is { } rt) return RangeLabel(rf, rt);
        return _periodMonths switch
        {
            0 => "All time",
            1 => "Last 30 days",
            _ => $"Last {_periodMonths} months",
        };
    }

    static string RangeLabel(DateOnly rf, DateOnly rt) => rf == rt
        ? rf.ToString("d MMM yyyy")
        : $"{rf:d MMM} – {rt:d MMM yyyy}";

    static string DayLabel(DateOnly d) => d.ToString(d.Year == Today.Year ? "dddd, d MMMM" : "dddd, d MMMM yyyy");

    async Task SetCategoryAsync(LedgerEntry e, string? value)
    {
        Guid? categoryId = Guid.TryParse(value, out var id) ? id : null;

        // A manual recategorisation holds the reload until the user answers. Rows with no look-alikes skip
        // the sheet — there is nothing to decide.
        var preview = await CategoryEdits.PreviewAsync(e.Id);
        // A null preview, or one with no exact and no merchant look-alikes, commits straight away;
        // otherwise nothing is saved until the sheet is answered.
        if (preview is null || (preview.Exact.Count == 0 && preview.Merchant.Count == 0))
        {
            await Txns.SetCategoryAsync(Session.HouseholdId, e.Id, categoryId);
            await LoadAsync();
            return;
        }

        _scopeTransactionId = e.Id;
        _scopeCategoryId = categoryId;
        // A cleared category, or one not in the list, leaves the name null and the sheet shows
        // "Uncategorized".
        _scopeCategoryName = _categories.FirstOrDefault(c => c.Id == categoryId)?.Name;

        // Narrow start, wide exit: default to the rows that literally look alike, since widening by
        // guesswork is worse than doing it twice.
        _scopeChoice = CategoryMatchScope.ExactDescription;
        _scopeShowSamples = false;
        _scope = preview;
    }

    void ChooseScope(CategoryMatchScope scope) => _scopeChoice = scope;

    void CancelScope()
    {
        _scope = null;
        _scopeBusy = false;
    }

    async Task ApplyScopeAsync(CategoryMatchScope scope)
    {
        _scopeBusy = true;
        try
        {
            var result = await CategoryEdits.ApplyAsync(Session.HouseholdId, _scopeTransactionId, _scopeCategoryId, scope);
            _scope = null;
            _scopeResult = Summarize(result);
            await LoadAsync();
            // Fire-and-forget, and guarded: a lingering timer would write into a navigated-away page.
            _ = DismissResultAsync(_scopeResult);
        }
        finally
        {
            _scopeBusy = false;
        }
    }

    async Task DismissResultAsync(string shown)
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        // The toast is cleared only if it still shows this same text; a newer result restarts its
        // own five seconds and is not cut short by an older timer.
        if (_disposed || !string.Equals(_scopeResult, shown, StringComparison.Ordinal)) return;
        _scopeResult = null;
        await InvokeAsync(StateHasChanged);
    }

    // "2,953 rows updated · rule saved" — short enough to read once, specific enough to trust.
    static string Summarize(CategoryEditResult result)
    {
        // Singular only for exactly one: 1 row updated, 0 rows updated, 2 rows updated.
        var parts = new List<string> { $"{result.Updated} row{(result.Updated == 1 ? "" : "s")} updated" };
        if (result.SkippedManual > 0) parts.Add($"{result.SkippedManual} left alone");
        if (result.RuleSaved) parts.Add("rule saved");
        return string.Join(" · ", parts);
    }

    static string ReachLabel(ScopeReach reach) => reach.Count switch
    {
        0 => "No other rows match",
        1 => "1 other row",
        _ => $"{reach.Count} other rows",
    };

    async Task SetGoalAsync(LedgerEntry e, string? value)
    {
        Guid? goalId = Guid.TryParse(value, out var id) ? id : null;
        await Goals.TagTransactionAsync(Session.HouseholdId, e.Id, goalId);
        await LoadAsync();
    }

    // The note editor is open on one row at a time.
    Guid? _noteId;
    string _noteText = "";
    // The edit dialog for one row: metal trades open the trade editor, everything else the ledger editor.
    Guid? _editTrade;
    LedgerEntry? _editEntry;

    void ToggleNote(LedgerEntry e)
    {
        // A second press on the same row closes the editor and drops any unsaved text.
        if (_noteId == e.Id) { CancelNote(); return; }
        _noteId = e.Id;
        _noteText = e.Notes ?? "";
    }

    void CancelNote() { _noteId = null; _noteText = ""; }

    async Task SaveNoteAsync(LedgerEntry e)
    {
        await Txns.SetNotesAsync(Session.HouseholdId, e.Id, _noteText);
        CancelNote();
        await LoadAsync();
    }

    sealed record Row(DateOnly Date, LedgerEntry? Txn, ScheduledTransactionDto? Sched);

    /// <summary>Actual ledger rows plus pending scheduled cash movements (EMI/SIP) that haven't posted yet.</summary>
    IEnumerable<Row> AllRows()
    {
        // The item pinned to the strip is left out of the day list so it is not shown twice.
        var strip = NextDue();
        return FilteredEntries().Select(e => new Row(e.Date, e, null))
            .Concat(VisibleScheduled().Where(s => strip is null || s.Id != strip.Id)
                .Select(s => new Row(s.DueDate, null, s)));
    }

    // The most urgent scheduled item pinned to a gold strip above the list (overdue, then soonest).
    ScheduledTransactionDto? NextDue() => VisibleScheduled().OrderBy(s => s.DueDate).FirstOrDefault();

    IEnumerable<ScheduledTransactionDto> VisibleScheduled()
    {
        // Scheduled items are cash movements, so every non-cash tab shows none.
        if (_tab is not (null or AssetClass.Cash)) return [];
        var bills = ScheduledShown;
        if (Guid.TryParse(_ownerFilter, out var oid)) bills = bills.Where(s => s.AccountId == oid);
        if (_categoryFilter == "uncategorized") bills = bills.Where(s => s.CategoryId is null);
        else if (Guid.TryParse(_categoryFilter, out var cid)) bills = bills.Where(s => s.CategoryId == cid);
        bills = _direction switch
        {
            LedgerDirection.In => bills.Where(s => s.Amount >= 0),
            LedgerDirection.Out => bills.Where(s => s.Amount < 0),
            _ => bills,
        };
        if (_amtMin is { } mn) bills = bills.Where(s => Math.Abs(s.Amount) >= mn);
        if (_amtMax is { } mx) bills = bills.Where(s => Math.Abs(s.Amount) <= mx);
        if (!string.IsNullOrWhiteSpace(_search)) bills = bills.Where(s => s.Description.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase));
        // Only the lower bound applies: bills due after EffectiveTo still show, so upcoming
        // payments stay visible past today.
        return bills.Where(s => s.DueDate >= EffectiveFrom);
    }

    async Task MarkScheduledDoneAsync(ScheduledTransactionDto s)
    {
        _busy = true;
        try
        {
            await Scheduled.MarkDonePostingAsync(Session.HouseholdId, s.Id);
            // The list is fetched again after posting so the posted item stops being pending and
            // leaves the strip and the day list.
            _scheduled = (await Scheduled.ListAsync(Session.HouseholdId)).Where(x => x.IsPending).ToList();
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    string AccountNameFor(Guid id) => _accounts.FirstOrDefault(a => a.Id == id)?.Name ?? "Account";

    static string TypePillClass(string label) => label switch
    {
        "Fee" or "Tax" or "EMI" => "pill-cost",
        "Interest" or "Dividend" or "Salary" or "Refund" => "pill-income",
        "Transfer" or "Card payment" => "pill-move",
        _ => "",
    };

    string SchedWhen(ScheduledTransactionDto s)
    {
        var today = Today;
        // DayNumber differences count whole days: due 3 days before today gives "Overdue 3d", due
        // 2 days after gives "In 2d".
        if (s.DueDate < today) return $"Overdue {today.DayNumber - s.DueDate.DayNumber}d";
        if (s.DueDate == today) return "Due today";
        return $"In {s.DueDate.DayNumber - today.DayNumber}d";
    }

    string StripWhen(ScheduledTransactionDto s) => s.DueDate <= Today
        ? SchedWhen(s).ToLowerInvariant()
        : $"due {s.DueDate:d MMM}";

    static string FreqLabel(ScheduleFrequency f) => f switch
    {
        ScheduleFrequency.Weekly => "Weekly",
        ScheduleFrequency.Monthly => "Monthly",
        ScheduleFrequency.Quarterly => "Quarterly",
        ScheduleFrequency.HalfYearly => "Half-yearly",
        ScheduleFrequency.Yearly => "Yearly",
        _ => "One-off",
    };

    void Edit(LedgerEntry e)
    {
        // Metal rows are trades — they open the trade editor.
        if (e.Source == LedgerSource.Trade && e.AssetClass is AssetClass.DigitalGold or AssetClass.DigitalSilver)
        {
            _editTrade = e.Id;
            return;
        }
        _editEntry = e;
    }

    async Task RowEditedAsync() { _editTrade = null; _editEntry = null; await ReloadAfterChangeAsync(); }

    async Task OnAddedAsync()
    {
        CloseAdd();
        await ReloadAfterChangeAsync();
    }

    async Task ReloadAfterChangeAsync()
    {
        // Saved can fire after the page is gone; returning early stops the service calls and
        // StateHasChanged on a disposed component.
        if (_disposed) return;
        _accounts = (await Accounts.ListAsync(Session.HouseholdId)).ToList();
        _manualAssets = (await AssetsSvc.ListAsync(Session.HouseholdId)).ToList();
        await LoadAsync();
        StateHasChanged();
        _alloc = await Alloc.GetAllocationAsync(Session.HouseholdId);
    }

    // Leaving the importer clears ?import — without it a refresh re-opens the flow.
    void CloseImport()
    {
        _showImport = false;
        Nav.NavigateTo("transactions", replace: false);
    }

    async Task OnImportedAsync()
    {
        // An import can change the accounts; refresh them before the ledger.
        _accounts = (await Accounts.ListAsync(Session.HouseholdId)).ToList();
        await LoadAsync();
        StateHasChanged();
        _alloc = await Alloc.GetAllocationAsync(Session.HouseholdId);
    }

    static string Label(AssetClass ac) => Display.AssetClassLabel(ac);

    static string AmountClass(LedgerEntry e) => e.Source is LedgerSource.Trade or LedgerSource.AssetAdjustment
        ? "invest"
        : e.AmountInr >= 0 ? "gain" : "";

    static string TileClass(LedgerEntry e) => e.Source switch
    {
        LedgerSource.Trade => "tile--blue",
        LedgerSource.AssetAdjustment => "tile--gold",
        _ => e.TypeLabel == "Transfer" ? "" : e.AmountInr >= 0 ? "tile--green" : "",
    };

    static string Monogram(string title)
    {
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two or more words give two initials ("State Bank" gives "SB"); one word gives its first
        // two letters upper-cased; a blank title gives a bullet.
        if (words.Length >= 2) return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
        if (words.Length == 1) return words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant();
        return "•";
    }

    // The "Holding" tile: grams for metal, otherwise positions or accounts behind the class.
    static (string, string) Holding(AssetAllocationRow row)
    {
        if (row.Grams > 0)
        {
            // Several purities list each one's grams. A single purity reads index 0, which assumes
            // one entry exists whenever Grams is above zero, and divides value by grams to get a
            // per-gram price.
            if (row.GramsByPurity.Count > 1)
                return ($"{row.Grams:0.###} g", string.Join(" + ", row.GramsByPurity.Select(g => $"{g.Item1} {g.Item2:0.###} g")));
            return ($"{row.Grams:0.###} g", row.GramsByPurity[0].Item1 + " · " + Money.Inr0(row.CurrentValue / row.Grams) + "/g today");
        }

        var n = row.Accounts.Count;
        var (one, many) = row.AssetClass switch
        {
            AssetClass.RealEstate => ("property", "properties"),
            AssetClass.Insurance => ("policy", "policies"),
            AssetClass.Other or AssetClass.FixedIncome => ("holding", "holdings"),
            _ => ("account", "accounts"),
        };
        var count = $"{n} {(n == 1 ? one : many)}";
        if (row.Positions > 0)
            return ($"{row.Positions} {(row.Positions == 1 ? "holding" : "holdings")}", "across " + count);
        // At most three account names are listed, and the rest become a count: five accounts give
        // "A, B, C +2".
        return (count, string.Join(", ", row.Accounts.Take(3).Select(a => a.AccountName)) + (n > 3 ? $" +{n - 3}" : ""));
    }

    [Inject] PersonView View { get; set; } = default!;
    [Inject] AssistantFlow Assistant { get; set; } = default!;
    [Inject] AddFlow AddFlow { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AppSession Session { get; set; } = default!;
    [Inject] ISavingsGoalService Goals { get; set; } = default!;
    [Inject] AssetAllocationService Alloc { get; set; } = default!;
    [Inject] IManualAssetService AssetsSvc { get; set; } = default!;
    [Inject] IAccountService Accounts { get; set; } = default!;
    [Inject] IScheduledTransactionService Scheduled { get; set; } = default!;
    [Inject] LedgerService Ledger { get; set; } = default!;
    [Inject] ICategoryEditService CategoryEdits { get; set; } = default!;
    [Inject] ITransactionService Txns { get; set; } = default!;
}
