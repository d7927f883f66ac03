using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Metals;
using TeldaRex.Application.StockPlans;
using TeldaRex.Application.Transactions;
using TeldaRex.Contracts;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Quick entry for a single item: a cash transaction or transfer, a trade or broker cash
/// movement, a metal purchase or sale, an account entry, or a flow on a manual asset.
/// </summary>
public partial class QuickAdd
{
    private const string LastOwnerKey = "ww-last-owner";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AddFlow Flow { get; set; } = default!;
    [Inject] private Toasts Toasts { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IAccountService AccountsSvc { get; set; } = default!;
    [Inject] private IAccountEntryService Entries { get; set; } = default!;
    [Inject] private IMetalService MetalsSvc { get; set; } = default!;
    [Inject] private IManualAssetService AssetsSvc { get; set; } = default!;
    [Inject] private EquityQueryService Equity { get; set; } = default!;
    [Inject] private IEquityCommitService EquityCommit { get; set; } = default!;
    [Inject] private ITransactionCategorizer Categorizer { get; set; } = default!;
    [Inject] private ITransactionService Txns { get; set; } = default!;

    private bool _loading = true;
    private List<Owner> Owners { get; set; } = [];
    private IReadOnlyList<CategoryDto> Categories { get; set; } = [];
    private bool _saving;
    private string? _error;
    private string _amountText = "";
    private ElementReference _amountRef;
    private bool _focusPending;
    private DateOnly _date = Today;
    private string _description = "";
    private string _note = "";
    private IReadOnlyList<DescriptionSuggestion> _suggestions = [];
    private string _symbol = "";
    private string _name = "";
    private string _currency = "INR";
    private TradeType _side = TradeType.Buy;
    private IReadOnlyList<OpenLotView> _lots = [];
    private readonly List<string> _chosenLots = [];
    private readonly Dictionary<string, decimal> _takes = new();
    private string _gramsText = "";
    private string _purity = MetalPurities.Gold24K.Code;

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private const int OwnerFold = 6;
    private bool _allOwners;
    private IEnumerable<Owner> VisibleOwners
    {
        get
        {
            if (_allOwners || Owners.Count <= OwnerFold) return Owners;
            // The ones you actually use, plus the one already chosen even if it lives further
            // down - hiding the selection would be worse than a long list.
            var head = Owners.Take(OwnerFold);
            // Say there are 9 owners and the chosen one is 8th: the first 6 show, plus that one, 7
            // chips in all.
            return _owner is { } mine && Owners.IndexOf(mine) >= OwnerFold
                ? head.Concat([mine]) : head;
        }
    }

    /// <summary>
    /// Parsed with the invariant culture to match the number input's dot decimal. Zero, negative or
    /// unreadable text reads as 0 grams.
    /// </summary>
    private decimal Grams =>
        decimal.TryParse(_gramsText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var g) && g > 0 ? g : 0;
    /// <summary>
    /// A non-positive or unreadable amount is null, which blocks saving.
    /// </summary>
    private decimal? Amount =>
        decimal.TryParse(_amountText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;

    // --- owner: an account (with a type) or a manual asset (with a class) ----

    private enum Direction { Out, In, Transfer }
    private Owner? _owner;
    private Owner? _to;
    private Direction _direction = Direction.Out;
    private Guid? _categoryId;
    private CategorySource _categorySource;
    private bool _brokerCash;
    private decimal _quantity;
    private LotRelief _relief = LotRelief.Fifo;
    private AccountEntryKind _entryKind;
    private AssetFlow _assetFlow = AssetFlow.Buy;

    private enum Form { Cash, Trade, Metal, Entry, Asset }

    /// <summary>
    /// Accounts and assets are stored apart but shown as one list - the user has things,
    /// not a schema.
    /// </summary>
    private sealed record Owner(Guid Id, string Name, string Sub, string Icon,
        AccountSummary? Account, ManualAssetView? Asset);

    protected override async Task OnInitializedAsync()
    {
        var hh = Session.HouseholdId;
        await Txns.EnsureDefaultCategoriesAsync(hh);
        Categories = await Txns.ListCategoriesAsync(hh);
        var accounts = await AccountsSvc.ListAsync(hh);
        var assets = await AssetsSvc.ListAsync(hh);
        Owners = accounts.Select(a => new Owner(a.Id, a.Name, Display.AccountTypeLabel(a.Type), Display.AccountTypeIcon(a.Type), a, null))
               .Concat(assets.Select(m => new Owner(m.Id, m.Name, Display.AssetClassLabel(m.AssetClass), Display.AssetClassIcon(m.AssetClass), null, m))).ToList();
        // Most people add the same handful of accounts - the one you used last goes first.
        var last = PreferenceStore.Get(LastOwnerKey, "");
        // A stored id that no longer matches any owner falls through to the bank-account choice.
        var preferred = Guid.TryParse(last, out var id) ? Owners.FirstOrDefault(o => o.Id == id) : null;
        // Spending is by far the commonest thing added, so without a last-used account a
        // checking or savings bank account goes first, then any bank account.
        preferred ??= Owners.FirstOrDefault(o => o.Account is { AssetClass: AssetClass.Cash, Type: AccountType.Current or AccountType.Savings })
                  ?? Owners.FirstOrDefault(o => o.Account is { AssetClass: AssetClass.Cash });
        // Moving the preferred owner to the front keeps it inside the first fold of chips and
        // makes it the default for modes that pick the first owner.
        if (preferred is not null) { Owners.Remove(preferred); Owners.Insert(0, preferred); }

        // The mode is applied before the prefill, so a prefilled account overrides the mode's
        // pick.
        ApplyMode(Flow.Mode);
        if (Flow.Prefill is { } prefill) await ApplyPrefillAsync(prefill);

        _loading = false;
        _focusPending = true;
    }

    private void ApplyMode(string mode)
    {
        // A flow opens on the thing that flow is *for* - "Bank in" that lands on a Zerodha
        // account with buy/sell fields is the wrong default.
        bool IsCash(Owner o) => o.Account is { AssetClass: AssetClass.Cash };
        bool IsTrade(Owner o) => o.Account is { AssetClass: AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund };
        bool IsMetal(Owner o) => o.Account is { AssetClass: AssetClass.DigitalGold or AssetClass.DigitalSilver };
        switch (mode)
        {
            case "cash-in":
                SelectOwner(FirstOwner(IsCash) ?? Owners.FirstOrDefault());
                _direction = Direction.In;
                break;
            case "transfer":
                SelectOwner(FirstOwner(IsCash) ?? Owners.FirstOrDefault());
                _direction = Direction.Transfer;
                break;
            case "trade":
                SelectOwner(FirstOwner(IsTrade));
                break;
            case "metal":
                SelectOwner(FirstOwner(IsMetal));
                break;
            case "entry":
                SelectOwner(FirstOwner(o => o.Account is not null && Entries.KindsFor(o.Account.Type, o.Account.AssetClass).Count > 0));
                break;
            case "asset":
                SelectOwner(FirstOwner(o => o.Asset is not null));
                break;
            default:
                SelectOwner(Owners.FirstOrDefault());
                if (mode == "cash-out") _direction = Direction.Out;
                break;
        }
    }

    private Owner? FirstOwner(Func<Owner, bool> pick) => Owners.FirstOrDefault(pick);

    private async Task ApplyPrefillAsync(AddPrefill p)
    {
        if (p.AccountId is { } id && Owners.FirstOrDefault(o => o.Id == id) is { } o) SelectOwner(o);

        // Direction applies only once the prefilled owner has made this the cash form.
        if (p.MoneyIn is { } money && Kind == Form.Cash) _direction = money ? Direction.In : Direction.Out;
        // Written as "0.##", e.g. 1234.5 becomes "1234.5", to fit the number input.
        if (p.Amount is { } amount) _amountText = amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (p.Date is { } date) _date = date;
        if (!string.IsNullOrWhiteSpace(p.Description)) _description = p.Description.Trim();

        if (Kind == Form.Trade)
        {
            if (!string.IsNullOrWhiteSpace(p.Symbol)) _symbol = p.Symbol.Trim().ToUpperInvariant();
            if (p.Quantity is { } qty) _quantity = qty;
            // Switching to sell runs after the symbol is set, because loading lots needs the
            // symbol.
            if (p.Sell == true) await SellAsync();
        }

        // A prefilled category is kept only if it exists in this household. Otherwise a suggestion
        // is looked up from the description.
        if (p.CategoryId is { } c && Categories.Any(x => x.Id == c))
        {
            _categoryId = c;
            _categorySource = CategorySource.Manual;
        }
        else if (Kind == Form.Cash && _description.Length > 0) await EnsureCategoryAsync();
    }

    // The amount box only exists once loading has finished, so focusing waits for the
    // render after that.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusPending && !_loading)
        {
            _focusPending = false;
            // Focus can fail if the element is gone or hidden. That is ignored, since focus only
            // helps the user.
            try { await _amountRef.FocusAsync(); } catch { /* not focusable right now */ }
        }
    }

    private void SelectOwner(Owner? o)
    {
        if (o is null) return;
        _owner = o;
        // A transfer can't go to the account it comes from, so a matching destination is cleared.
        if (_to == o) _to = null;
        // Entry kinds differ per account. The current kind stays if this account allows it,
        // otherwise the first allowed one is used.
        if (Kind == Form.Entry && !EntryKinds.Contains(_entryKind))
            _entryKind = EntryKinds[0];
        if (Kind == Form.Trade)
            _currency = o.Account!.AssetClass switch
            {
                AssetClass.EquityInternational => o.Account.Currency is { Length: 3 } c ? c : "USD",
                _ => "INR",
            };
        // Transfer exists only on the cash form, so any other form falls back to money out.
        if (Kind != Form.Cash && _direction == Direction.Transfer) _direction = Direction.Out;
        // Not awaited, so the owner switch renders at once and the stored purity fills in later.
        if (Kind == Form.Metal) _ = StartPurityAsync(o);
    }

    /// <summary>
    /// Purity choices depend on the metal, so the default (or the account's last purity) is
    /// set as soon as the account is chosen.
    /// </summary>
    private async Task StartPurityAsync(Owner o)
    {
        // Resets to the metal's default before the lookup, so a purity from a previously chosen
        // metal is never left showing.
        _purity = MetalPurities.Default(OwnerMetal).Code;
        if (o.Account is null) return;
        try
        {
            var last = await MetalsSvc.LastPurityAsync(Session.HouseholdId, o.Account.Id);
            // The answer can arrive after another account was picked. It is applied only if this
            // owner is still selected, so a late reply never overwrites the new account's purity.
            if (last is not null && _owner == o)
            {
                _purity = last.Code;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { /* keep the expected default */ }
    }

    /// <summary>
    /// Bound on `oninput` (not change) so the derived values update as you type.
    /// </summary>
    private void OnAmountInput(ChangeEventArgs e) => _amountText = e.Value?.ToString() ?? "";

    private string BuyLabel => _owner?.Account?.Type switch
    {
        AccountType.RsuAccount => "Vest",
        AccountType.EsppAccount => "Purchase",
        _ => "Buy",
    };

    private string? TradeMarket => _owner?.Account?.AssetClass switch
    {
        AssetClass.EquityIndia or AssetClass.MutualFund => "IN",
        AssetClass.EquityInternational => "US",
        _ => null,
    };

    private void SymbolPicked(SecurityListingDto listing)
    {
        _name = listing.Name;
        // On a sale the currency has already come from the lots, so picking a listing does not
        // change it.
        if (_side != TradeType.Sell) _currency = listing.Currency;
    }

    private decimal ChosenQuantity => _lots.Where(l => _chosenLots.Contains(l.LotId)).Sum(l => l.Quantity);
    private decimal TakeTotal => _chosenLots.Sum(id => _takes.GetValueOrDefault(id));

    /// <summary>
    /// Every ticked lot sells something but no more than it holds, and the takes add up to
    /// exactly the quantity being sold.
    /// </summary>
    private bool TakesValid => _chosenLots.Count > 0
        && _chosenLots.All(id => _takes.GetValueOrDefault(id) > 0
            && _takes.GetValueOrDefault(id) <= (_lots.FirstOrDefault(l => l.LotId == id)?.Quantity ?? 0))
        && _quantity == TakeTotal;

    /// <summary>
    /// Save needs an owner and a positive amount; a transfer also needs where it goes, a trade a
    /// symbol and a positive quantity, and a sale that chooses its lots needs takes that add up.
    /// </summary>
    private bool CanSave => _owner is not null && Amount is not null && Kind switch
    {
        Form.Trade when !_brokerCash && (string.IsNullOrWhiteSpace(_symbol) || _quantity <= 0) => false,
        Form.Cash when _direction == Direction.Transfer => _to is not null,
        Form.Trade when !_brokerCash && _side == TradeType.Sell && _relief == LotRelief.SpecificId => TakesValid,
        _ => true,
    };

    /// <summary>
    /// What a lot is *called* when it isn't being addressed by itself: a buy you entered (its
    /// own id) has no meaningful name, so the date, which is what you'd say anyway.
    /// </summary>
    private static string? LotName(OpenLotView lot) =>
        lot.LotId.StartsWith("tx:", StringComparison.Ordinal) ? null : StockPlanLots.Label(lot.LotId);

    private string LotNote
    {
        get
        {
            if (_chosenLots.Count == 0) return "Pick the lots this sale closes, in the order to use them.";
            // Checks run in this order: a take larger than its lot, then chosen lots too small for
            // the quantity, then a summary.
            if (_chosenLots.Where(id => _takes.GetValueOrDefault(id) > (_lots.FirstOrDefault(l => l.LotId == id)?.Quantity ?? 0)).ToList() is { Count: > 0 })
                return "A lot cannot sell more shares than it holds.";
            if (_quantity > ChosenQuantity)
                return $"The chosen lots hold {ChosenQuantity:0.####} shares - fewer than {_quantity:0.####}.";

            // Lots sold only in part are named with what they keep, e.g. taking 4 from a lot of 10
            // shows "keeps 6".
            var splits = _lots.Where(l => _chosenLots.Contains(l.LotId) && _takes.GetValueOrDefault(l.LotId) is > 0 and var t && t < l.Quantity).ToList();
            return $"Sells {TakeTotal:0.####} of {ChosenQuantity:0.####} shares in the chosen lot{(_chosenLots.Count == 1 ? "" : "s")}"
                + (splits.Count == 0 ? "." : "; " + string.Join(", ", splits.Select(l => $"{LotName(l) ?? l.AcquiredDate.ToString("d MMM yyyy")} keeps {l.Quantity - _takes[l.LotId]:0.####}")) + ".");
        }
    }

    private async Task SellAsync()
    {
        _side = TradeType.Sell;
        await LoadLotsAsync();
    }

    private async Task LoadLotsAsync()
    {
        _chosenLots.Clear();
        _takes.Clear();
        _lots = [];
        // Lots are cleared first, so the lots, ticks and takes of an earlier symbol never mix with
        // the new one. Lots only load for a sale on an account with a symbol.
        if (_side != TradeType.Sell || _owner?.Account is null || string.IsNullOrWhiteSpace(_symbol)) return;
        try
        {
            _lots = await Equity.GetOpenLotsAsync(Session.HouseholdId, _owner.Id, _symbol.Trim().ToUpperInvariant());
        }
        catch { _lots = []; }

        // With no open lots the lot list is hidden, so relief returns to FIFO. Otherwise the
        // trade's currency is taken from the lots.
        if (_lots.Count == 0) _relief = LotRelief.Fifo;
        else _currency = _lots[0].Currency;
    }

    private void ToggleLot(OpenLotView lot)
    {
        if (_chosenLots.Remove(lot.LotId))
        {
            _takes.Remove(lot.LotId);
        }
        else
        {
            _chosenLots.Add(lot.LotId);
            // Pre-fill with what is still left to sell, capped at what the lot holds.
            var remainingToTake = _quantity > TakeTotal ? _quantity - TakeTotal : lot.Quantity;
            // Pre-fills the take with what is still unsold, capped at the lot's size. Say 10 are
            // being sold, 6 are already taken, and this lot holds 3: it takes 3. If nothing is
            // left to sell, it takes the whole lot and the quantity grows.
            _takes[lot.LotId] = Math.Min(lot.Quantity, remainingToTake > 0 ? remainingToTake : lot.Quantity);
        }
        // The quantity always follows the sum of the takes, so ticking or unticking a lot rewrites
        // the quantity box.
        _quantity = TakeTotal;
    }

    /// <summary>
    /// An empty or zero box reads as 0, not as a leftover total; the lot stays ticked so the
    /// row doesn't collapse out from under the cursor.
    /// </summary>
    private void TakeChanged(string lotId, ChangeEventArgs e)
    {
        _takes[lotId] = decimal.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var t) && t > 0 ? t : 0;
        _quantity = TakeTotal;
    }

    /// <summary>
    /// When the quantity is edited by hand with chosen lots, it is spread over the ticked
    /// lots in order, each taking at most what it holds.
    /// </summary>
    private void QuantityChanged()
    {
        // Only "Choose lots" with at least one ticked lot spreads the quantity. The other reliefs
        // leave takes alone.
        if (_relief != LotRelief.SpecificId || _chosenLots.Count == 0) return;
        var remaining = _quantity;
        foreach (var id in _chosenLots)
        {
            var cap = _lots.FirstOrDefault(l => l.LotId == id)?.Quantity ?? 0;
            // Spreads the quantity over the lots in tick order. Say 10 are sold and the lots hold
            // 6 and 8: they take 6 and 4. Once nothing remains, later lots get 0, and Max(0, …)
            // keeps a take from going negative.
            _takes[id] = Math.Min(cap, Math.Max(0, remaining));
            remaining -= _takes[id];
        }
    }

    // Same as the amount: bound on oninput so suggestions follow as you type.
    private async Task OnDescriptionInput(ChangeEventArgs e)
    {
        _description = e.Value?.ToString() ?? "";
        _suggestions = _description.Trim().Length >= 2
            ? await Txns.SuggestDescriptionsAsync(Session.HouseholdId, _description, 8)
            : [];
    }

    private async Task OnDescriptionCommitted(ChangeEventArgs e)
    {
        _description = e.Value?.ToString() ?? "";
        await EnsureCategoryAsync();
    }

    private async Task EnsureCategoryAsync()
    {
        // A category the user picked by hand is never replaced by a suggestion.
        if (_categorySource == CategorySource.Manual || string.IsNullOrWhiteSpace(_description)) return;
        try
        {
            var got = await Categorizer.SuggestAsync(Session.HouseholdId, [_description]);
            if (got.TryGetValue(_description, out var s))
            {
                _categoryId = s.CategoryId;
                _categorySource = s.Source;
                return;
            }
            // Nothing recognised by the categoriser - fall back to the category this household
            // used before for the same description.
            var history = _suggestions.FirstOrDefault(x => string.Equals(x.Description, _description, StringComparison.OrdinalIgnoreCase));
            if (history?.CategoryId is { } cid)
            {
                _categoryId = cid;
                _categorySource = CategorySource.History;
            }
        }
        catch { /* keep the typed value */ }
    }

    private void OnCategoryPicked(ChangeEventArgs e)
    {
        _categoryId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;
        // Clearing the selection also clears the source, so no badge shows.
        _categorySource = _categoryId is null ? CategorySource.None : CategorySource.Manual;
    }

    private static string KindLabel(CategoryKind kind) => kind switch
    {
        CategoryKind.Income => "Income",
        CategoryKind.Transfer => "Transfer",
        _ => "Expenses",
    };

    private static string? SourceLabel(CategorySource s) => s switch
    {
        CategorySource.Rule => "rule",
        CategorySource.History => "learned",
        CategorySource.Ai => "AI",
        CategorySource.Keyword => "guess",
        _ => null,
    };

    private static string SourceHint(CategorySource s) => s switch
    {
        CategorySource.Rule => "From a rule you created before.",
        CategorySource.History => "How you categorised this merchant last time.",
        CategorySource.Ai => "Suggested by the AI.",
        CategorySource.Keyword => "Matched a built-in keyword. Change it if it's wrong.",
        _ => "",
    };

    // --- actions -------------------------------------------------------------

    private async Task SaveAsync(bool andAnother)
    {
        // Guards against a second save while one is running, for example Enter pressed twice. The
        // amount must parse as positive.
        if (_saving || !CanSave || _owner is null || Amount is not { } amount) return;
        _error = null;
        _saving = true;
        try
        {
            var hh = Session.HouseholdId;
            Func<Task>? undo = null;
            string done;

            switch (Kind)
            {
                case Form.Cash when _direction == Direction.Transfer:
                {
                    var group = await Txns.AddTransferAsync(hh, _owner.Id, _to!.Id, _date, amount, NullIfBlank(_note));
                    done = $"Moved {Money.Inr0(amount)} from {_owner.Name} to {_to.Name}";
                    // Undo deletes the whole transfer group, both sides together.
                    undo = () => Txns.DeleteAsync(hh, group);
                    break;
                }
                case Form.Cash:
                case Form.Trade when _brokerCash:
                {
                    // The category is refreshed for the current description before saving, and a
                    // manual choice still wins.
                    if (Kind == Form.Cash) await EnsureCategoryAsync();
                    // Broker cash has no instrument to buy or sell, so the amount is simply
                    // added to or taken out of the account like any other transaction.
                    var signed = _direction == Direction.In ? amount : -amount;
                    var description = string.IsNullOrWhiteSpace(_description) ? "Manual entry" : _description.Trim();
                    // Broker cash never carries a category, even if one was picked earlier on a
                    // cash form.
                    var category = Kind == Form.Cash ? _categoryId : null;
                    var ids = await Txns.AddManyAsync(hh,
                    [
                        new NewTransaction(_owner.Id, _date, signed, description,
                            category,
                            category is null ? CategorySource.None : _categorySource),
                    ]);
                    var id = ids[0];
                    done = $"{(signed < 0 ? "Spent" : "Received")} {Money.Inr0(amount)} · {_owner.Name}";
                    undo = () => Txns.DeleteAsync(hh, id);
                    break;
                }
                case Form.Trade:
                {
                    var isFund = _owner.Account!.AssetClass == AssetClass.MutualFund;
                    var symbol = _symbol.Trim().ToUpperInvariant();
                    var ccy = _currency.Trim().ToUpperInvariant();
                    var kind = isFund ? SecurityKind.MutualFund : SecurityKind.Equity;
                    // A buy on a stock plan account is recorded as that plan's own kind of acquisition.
                    var type = _side == TradeType.Buy ? StockPlanLots.AcquisitionFor(_owner.Account.Type) : _side;
                    // Each chosen lot goes in as its own sale with its take and the same per-unit
                    // price. A zero take is skipped, so an emptied but still ticked lot records
                    // nothing.
                    if (_side == TradeType.Sell && _relief == LotRelief.SpecificId && _chosenLots.Count > 0)
                    {
                        // Each chosen lot's own take is entered as its own sale, so a lot
                        // not being touched at all simply isn't passed.
                        foreach (var id in _chosenLots)
                        {
                            var take = _takes.GetValueOrDefault(id);
                            if (take <= 0) continue;
                            await EquityCommit.AddTradeAsync(hh, _owner.Id, symbol, _name.Trim(), null, ccy, _date,
                                _side, take, amount, 0, null, kind, closesLotId: id);
                        }
                    }
                    else
                    {
                        // One trade covers buys and sales that don't choose lots. Relief is passed
                        // for a sale, and a buy always sends FIFO.
                        await EquityCommit.AddTradeAsync(hh, _owner.Id, symbol, _name.Trim(), null, ccy, _date,
                            type, _quantity, amount, 0, null, kind, relief: _side == TradeType.Sell ? _relief : LotRelief.Fifo);
                    }
                    var verb = _side == TradeType.Buy
                        ? BuyLabel switch { "Vest" => "Vested", "Purchase" => "Purchased", _ => "Bought" }
                        : "Sold";
                    done = $"{verb} {_quantity:0.####} {_symbol.ToUpperInvariant()} · {_owner.Name}";
                    break;
                }
                case Form.Metal:
                {
                    var purity = MetalPurities.Resolve(OwnerMetal, _purity);
                    await MetalsSvc.RecordAsync(hh, _owner.Id, _date, _side, amount, Grams, NullIfBlank(_note), purity: purity.Code);
                    // The metal is already recorded at this point, so a failed valuation refresh
                    // does not fail the save.
                    try { await MetalsSvc.RefreshValuationsAsync(hh); } catch { }
                    // Where the metal comes in several purities, the message names the one recorded.
                    done = $"{(_side == TradeType.Buy ? "Bought" : "Sold")} {Grams:0.####} g{(MetalPurityChoices.Count > 1 ? " " + purity.Code : "")} for {Money.Inr0(amount)} · {_owner.Name}";
                    break;
                }
                case Form.Entry:
                    await Entries.AddAsync(hh, _owner.Id, _date, _entryKind, amount, NullIfBlank(_note));
                    done = $"{AccountEntryRouting.Label(_entryKind)} {Money.Inr0(amount)} · {_owner.Name}";
                    break;
                default: // Form.Asset
                    await AssetsSvc.AddTransactionAsync(_owner.Id, _date, _assetFlow, amount, NullIfBlank(_note));
                    done = $"{(_assetFlow == AssetFlow.Buy ? "Bought more of" : "Sold from")} {_owner.Name} · {Money.Inr0(amount)}";
                    break;
            }

            // The account is remembered only after a successful save, so it goes first next time.
            PreferenceStore.Set(LastOwnerKey, _owner.Id.ToString());
            // Only cash entries and transfers offer undo. Undoing also signals a save so views
            // reload.
            Toasts.Show(done, undo is null ? null : async () => { await undo(); Flow.NotifySaved(); });
            Flow.NotifySaved();

            if (andAnother) ResetForAnother();
            else Flow.Close();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _saving = false; }
    }

    /// <summary>
    /// Whitespace-only notes are stored as null, never as an empty string.
    /// </summary>
    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Keeps the account and direction (usually the same for a run of entries) and clears
    /// the things that are per-transaction.
    /// </summary>
    private void ResetForAnother()
    {
        _amountText = "";
        _description = "";
        _note = "";
        _categoryId = null;
        _categorySource = CategorySource.None;
        _suggestions = [];
        _symbol = "";
        _name = "";
        _quantity = 0;
        _gramsText = "";
        _lots = [];
        _chosenLots.Clear();
        _takes.Clear();
        _relief = LotRelief.Fifo;
        // Owner, direction, date, side, currency and purity are kept for the next entry, and the
        // amount box gets focus again.
        _focusPending = true;
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Close(); return; }
        // Plain Enter saves and closes.
        if (e.Key != "Enter") return;
        // Ctrl/Cmd+Enter keeps the form open for the next entry.
        await SaveAsync(e.CtrlKey || e.MetaKey);
    }

    private void Close() => Flow.Close();

    private void OpenGrid()
    {
        var mode = Kind switch
        {
            Form.Cash => _direction == Direction.Transfer ? "transfer" : _direction == Direction.In ? "cash-in" : "cash-out",
            Form.Trade => "trade",
            Form.Metal => "metal",
            Form.Entry => "entry",
            _ => "asset",
        };
        Flow.Close();
        // The grid opens in the mode matching the current form, so the user carries on with the
        // same kind of entry.
        Nav.NavigateTo("transactions?add=1&grid=1&mode=" + mode);
    }

    private void GoImport()
    {
        Flow.Close();
        Nav.NavigateTo("transactions?import=1");
    }

    /// <summary>The currency of a trade; rupees for everything else.</summary>
    private string AmountSymbol => Kind != Form.Trade || _brokerCash
        ? "₹"
        : _currency.Length == 3 ? _currency.ToUpperInvariant() : "₹";

    /// <summary>
    /// On a listed instrument the amount box is the *price per unit*, which the quantity then
    /// multiplies out - labelling it "Amount" invited putting the notional ₹10 Lakh (10,000
    /// shares x ₹100) into a box that reads as if it were the cash that actually left the account.
    /// </summary>
    private string AmountLabel =>
        Kind != Form.Trade || _brokerCash ? "Amount"
        : _owner?.Account?.AssetClass == AssetClass.MutualFund ? "NAV per unit"
        : "Price per unit";

    private Form Kind
    {
        get
        {
            // An asset owner always gets the asset form. Trade and metal classes come before entry
            // kinds, and an account with no entry kinds falls back to cash.
            if (_owner is null) return Form.Cash;
            if (_owner.Asset is not null) return Form.Asset;
            if (_owner.Account is not { } a) return Form.Cash;
            if (a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund) return Form.Trade;
            if (a.AssetClass is AssetClass.DigitalGold or AssetClass.DigitalSilver) return Form.Metal;
            return Entries.KindsFor(a.Type, a.AssetClass).Count > 0
                ? Form.Entry
                : Form.Cash;
        }
    }

    private IReadOnlyList<AccountEntryKind> EntryKinds => _owner?.Account is { } a
        ? Entries.KindsFor(a.Type, a.AssetClass) : [];

    /// <summary>Price per gram from the amount and the weight.</summary>
    private decimal? RatePerGram => Amount is { } a && Grams > 0 ? a / Grams : null;

    private Metal OwnerMetal => _owner?.Account?.AssetClass == AssetClass.DigitalSilver ? Metal.Silver : Metal.Gold;

    /// <summary>Which purities this account's metal actually comes in.</summary>
    private IReadOnlyList<MetalPurity> MetalPurityChoices => MetalPurities.For(OwnerMetal);

    private string Title => Kind switch
    {
        Form.Cash => "Add transaction",
        Form.Trade when _brokerCash => "Broker cash",
        Form.Trade => "Trade",
        Form.Metal => "Gold / silver",
        Form.Entry => "Deposit, scheme or loan",
        _ => "Asset",
    };

    private string OwnerLabel => Kind == Form.Cash
        ? (_direction == Direction.Transfer ? "From" : _direction == Direction.In ? "Received into" : "Paid from")
        : "Account";
}
