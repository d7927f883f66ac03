/*
 * Collects one or more rows for a single kind of transaction, checks them, and sends them to the
 * service for that kind: cash transactions, transfers, equity or fund trades, metal records,
 * balance entries, or manual-asset flows. The current Mode decides three things: which row list
 * the table edits, which account or asset choices are offered, and which branch of SaveAsync runs.
 * OnInitialized sets the Mode and the class filter from the ActiveClass and StartMode parameters.
 * SetMode drops the filter when the user changes kind. The markup is built by hand, and each table
 * helper wraps its output in a render region.
 */
namespace TeldaRex.App.Components.Shared;

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Metals;
using TeldaRex.Application.Transactions;
using TeldaRex.Contracts;
using TeldaRex.Domain.Enums;

/// <summary>
/// One form for adding any kind of transaction: money in or out of an account, a move between the
/// user's own accounts, an investment trade, a digital gold / silver purchase, an entry on a deposit,
/// scheme, policy or loan, or a buy / sell of a manual asset. Several rows can be entered and saved at once.
///
/// Where it opens is only a default: the section's requested start mode and the active asset-class filter
/// pick the initial kind, and the filter narrows the account choices until the user switches kind.
/// </summary>
public class AddTransactionPanel : ComponentBase
{
    // ---------------------------------------------------------------- setup ----

    [Inject] private AppSession Session { get; set; } = default!;
    /// <summary>
    /// Used twice: to list which entry kinds an account accepts, and to save deposit, scheme,
    /// policy or loan entries.
    /// </summary>
    [Inject] private IAccountEntryService Entries { get; set; } = default!;
    /// <summary>
    /// Gives the advisory rates when the form opens and records gold or silver rows on save.
    /// </summary>
    [Inject] private IMetalService MetalsSvc { get; set; } = default!;
    /// <summary>
    /// Saves buy and sell rows for manual assets. These are the only saves that are not given the
    /// household id.
    /// </summary>
    [Inject] private IManualAssetService AssetsSvc { get; set; } = default!;
    /// <summary>
    /// Saves investment trades one row at a time.
    /// </summary>
    [Inject] private IEquityCommitService EquityCommit { get; set; } = default!;
    /// <summary>
    /// Saves cash rows in a single batch and saves transfers one by one.
    /// </summary>
    [Inject] private ITransactionService Txns { get; set; } = default!;

    /// <summary>The asset-class filter the dashboard had active when the form opened, if any.</summary>
    [Parameter] public AssetClass? ActiveClass { get; set; }

    /// <summary>
    /// "cash-out", "cash-in", "transfer", "trade", "metal", "entry" or "asset" — set by the section whose
    /// add button was used. Each opens the form already pointed at that job; a button has to do what it says it does.
    /// </summary>
    [Parameter] public string? StartMode { get; set; }

    /// <summary>
    /// These lists are read again on every render, so any change the parent makes to them appears
    /// the next time the form redraws.
    /// </summary>
    [Parameter, EditorRequired] public List<AccountSummary> Accounts { get; set; } = default!;
    [Parameter, EditorRequired] public List<ManualAssetView> ManualAssets { get; set; } = default!;
    [Parameter, EditorRequired] public List<CategoryDto> Categories { get; set; } = default!;

    /// <summary>
    /// Raised only after every row of the current kind has been sent without an exception. It is
    /// not raised when validation fails.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// Wired straight to both the header close button and the Cancel button.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    // ---------------------------------------------------------------- state ----

    private Mode _mode;
    /// <summary>
    /// Set at the start of SaveAsync and cleared only when validation fails or an exception is
    /// caught. While it is set, Cancel and Save are disabled and Save reads "Saving…".
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Cleared at the start of every save attempt. It holds either a validation message or the
    /// Message of a caught exception, and it is shown under the table.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Read afresh on each access, so a new row's Date is the local date at the moment that row
    /// object is created.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>The filter the form was opened under; cleared once the user picks a different mode.</summary>
    private AssetClass? _classFilter;

    /// <summary>Today's metal reference rates, fetched when the form opens. Before the fetch returns they
    /// are simply absent, and the hint under the gold / silver rows leaves them out — they are advisory
    /// text, not a value the saved row is ever built from.</summary>
    private MetalRates? _rates;

    /// <summary>
    /// A null filter lets every class through. With the filter set to DigitalGold, only DigitalGold
    /// passes and DigitalSilver is shut out.
    /// </summary>
    private bool InFilter(AssetClass c) => _classFilter == null || c == _classFilter;

    // ---------------------------------------------------------------- groups ----

    /// <summary>Everything money moves in and out of — bank accounts and the cash held at a broker.</summary>
    private IEnumerable<AccountSummary> CashAccounts =>
        Accounts.Where(a => a.AssetClass is AssetClass.Cash or AssetClass.EquityIndia or AssetClass.EquityInternational);

    /// <summary>Every account, for moves between any two of the user's own.</summary>
    private IEnumerable<AccountSummary> AllAccounts => Accounts;

    /// <summary>
    /// Broker accounts also hold cash, so they get a " (cash)" suffix. A broker named "Zerodha"
    /// shows as "Zerodha (cash)", while a bank account shows its plain name.
    /// </summary>
    private static string CashAccountLabel(AccountSummary a) =>
        a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational ? $"{a.Name} (cash)" : a.Name;

    /// <summary>Accounts held in rows — brokers and mutual fund folios. Both sides of a buy/sell live there.</summary>
    private IEnumerable<AccountSummary> TradeAccounts =>
        Accounts.Where(a => a.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund
                            && InFilter(a.AssetClass));

    /// <summary>Digital gold / silver holdings, entered as weight + an amount of cash.</summary>
    private IEnumerable<AccountSummary> MetalAccounts =>
        Accounts.Where(a => a.AssetClass is AssetClass.DigitalGold or AssetClass.DigitalSilver
                            && InFilter(a.AssetClass));

    /// <summary>
    /// Accounts that carry a <i>balance</i> rather than holdings — deposits, retirement schemes,
    /// policies and loans: every account for which the entry service knows at least one kind of entry.
    /// </summary>
    private IEnumerable<AccountSummary> EntryAccounts =>
        Accounts.Where(a => Entries.KindsFor(a.Type, a.AssetClass).Count > 0
                            && InFilter(a.AssetClass));

    /// <summary>
    /// With no filter, every asset whose class passes IsManualClass is offered. With a filter, only
    /// assets of exactly the filtered class are offered, even a class that IsManualClass would
    /// exclude.
    /// </summary>
    private IEnumerable<ManualAssetView> AssetOptions =>
        ManualAssets.Where(m => _classFilter == null ? IsManualClass(m.AssetClass) : m.AssetClass == _classFilter);

    /// <summary>
    /// Whether the current mode has any account or asset to select at all. When it has none, the form
    /// says what has to be added first instead of leaving the user with an empty selector.
    /// </summary>
    private bool OwnersAvailable => _mode switch
    {
        Mode.Cash => CashAccounts.Any(),
        Mode.Transfer => AllAccounts.Count() > 1,
        Mode.Trade => TradeAccounts.Any(),
        Mode.Metal => MetalAccounts.Any(),
        Mode.Entry => EntryAccounts.Any(),
        _ => AssetOptions.Any(),
    };

    /// <summary>
    /// Rendered only when OwnersAvailable is false. Each message matches the selector that the
    /// current mode would leave empty.
    /// </summary>
    private string NoOwnersMessage => _mode switch
    {
        Mode.Cash => "No cash accounts yet. Add a bank or card account first.",
        Mode.Transfer => "A transfer needs two accounts — add another one first.",
        Mode.Trade => "No broker account or mutual fund folio yet. Add one, then record trades against it.",
        Mode.Metal => "No digital gold or silver account yet. Add an account with the Digital Gold or Digital Silver asset class, then record purchases by weight against it.",
        Mode.Entry => "No deposit, scheme, policy or loan account yet. Add an FD, RD, NPS, EPF, PPF, insurance or loan account first.",
        _ => "No manual assets yet. Add one — property, jewellery, anything tracked by hand.",
    };

    /// <summary>
    /// MutualFund is not in this exclusion list, so unfiltered fund-class manual assets still
    /// appear among the asset options.
    /// </summary>
    private static bool IsManualClass(AssetClass c) => c is not (
        AssetClass.Cash or AssetClass.EquityIndia or AssetClass.EquityInternational
        or AssetClass.DigitalGold or AssetClass.DigitalSilver);

    /// <summary>The market a row's ticker search should look in, from the account the row sits in.</summary>
    private string? MarketOf(string ownerId)
    {
        // An unparsable or unknown owner id gives a null class, and so a null market. A null
        // market is also returned for any class that is not EquityIndia, EquityInternational or MutualFund.
        var cls = AccountFor(ownerId)?.AssetClass;
        // EquityIndia and MutualFund both map to "IN", and EquityInternational maps to "US". A
        // fund account therefore searches the Indian market.
        return cls switch
        {
            AssetClass.EquityIndia or AssetClass.MutualFund => "IN",
            AssetClass.EquityInternational => "US",
            _ => null,
        };
    }

    /// <summary>
    /// Row ids are held as strings because the select inputs bind strings. An empty, null or
    /// malformed id, or a valid id that matches no account, returns null.
    /// </summary>
    private AccountSummary? AccountFor(string? id)
    {
        if (!Guid.TryParse(id, out var g)) return null;
        // This looks only in Accounts, so ids of manual assets never resolve here.
        return Accounts.FirstOrDefault(a => a.Id == g);
    }

    // ---------------------------------------------------------------- rows ----

    private List<CashRow> _cash = [new()];
    /// <summary>
    /// Each kind keeps its own row list, and each list starts with one blank row. Switching modes
    /// leaves the rows of the other kinds as they were.
    /// </summary>
    private List<TransferRow> _transfer = [new()];
    private List<TradeRow> _trade = [new()];
    private List<AssetRow> _asset = [new()];
    private List<MetalRow> _metal = [new()];
    private List<EntryRow> _entry = [new()];

    /// <summary>How a gold or silver account is named in the account picker.</summary>
    private static string MetalAccountLabel(AccountSummary a) =>
        $"{a.Name} · {(a.AssetClass == AssetClass.DigitalSilver ? "silver" : "gold")}";

    /// <summary>
    /// An empty OwnerId or CategoryId means nothing has been chosen yet. A row starts as money out,
    /// and Amount is always entered as a positive value; SaveAsync gives it a sign from IsOut.
    /// </summary>
    private sealed class CashRow
    {
        public DateOnly Date = Today;
        /// <summary>
        /// SaveAsync skips a row whose OwnerId does not parse as a Guid.
        /// </summary>
        public string OwnerId = "";
        public decimal Amount;
        public string Description = "";
        public bool IsOut = true;
        /// <summary>
        /// An empty CategoryId, which is the "—" option, is saved as no category.
        /// </summary>
        public string CategoryId = "";
    }

    /// <summary>
    /// FromId and ToId are both chosen from every account. SaveAsync rejects the whole batch if any
    /// row has the same account on both sides.
    /// </summary>
    private sealed class TransferRow
    {
        public DateOnly Date = Today;
        public string FromId = "";
        public string ToId = "";
        public decimal Amount;
        public string Note = "";
    }

    /// <summary>
    /// The picker's OnPicked handler fills Name and Currency, and the symbol arrives through
    /// ValueChanged. Currency stays "INR" until a listing or the user changes it.
    /// </summary>
    private sealed class TradeRow
    {
        public DateOnly Date = Today;
        public string OwnerId = "";
        public string Symbol = "";
        public string Name = "";
        /// <summary>
        /// A TradeType is passed through unchanged as the trade's type on save.
        /// </summary>
        public TradeType Side = TradeType.Buy;
        public decimal Quantity;
        public decimal Price;
        public string Currency = "INR";
    }

    /// <summary>
    /// Flow starts at the enum's default value until the Side select changes it. The options
    /// offered are Buy and Sell.
    /// </summary>
    private sealed class AssetRow
    {
        public DateOnly Date = Today;
        public string OwnerId = "";
        public AssetFlow Flow;
        public decimal Amount;
        public string Note = "";
    }

    /// <summary>
    /// Amount holds rupees and Grams holds the weight. Both must be above zero on every row that
    /// has an account before any metal row is sent.
    /// </summary>
    private sealed class MetalRow
    {
        public DateOnly Date = Today;
        public string OwnerId = "";
        public TradeType Side = TradeType.Buy;
        public decimal Amount;
        public decimal Grams;
        public string Note = "";

        /// <summary>₹ per gram implied by what the user typed — advisory, never saved as the rate.</summary>
        public decimal? RatePerGram => Amount > 0 && Grams > 0 ? Amount / Grams : null;
    }

    /// <summary>One row of a deposit, scheme, policy or loan account — the entry type and its amount.</summary>
    private sealed class EntryRow
    {
        /// <summary>
        /// Kind starts at the enum's default value. Once an account is chosen, SetEntryAccount
        /// moves it to a kind that account accepts.
        /// </summary>
        public DateOnly Date = Today;
        public string OwnerId = "";
        public AccountEntryKind Kind;
        public decimal Amount;
        public string Note = "";
    }

    /// <summary>
    /// Asset is the last member. Every switch over the mode handles it through its default or "_"
    /// branch, never as a named case.
    /// </summary>
    private enum Mode { Cash, Transfer, Trade, Metal, Entry, Asset }

    // ----------------------------------------------------------- lifecycle ----

    protected override void OnInitialized()
    {
        // Capture the filter *before* anything below can change it; the fallback mode comes off this value.
        _classFilter = ActiveClass;
        // With ActiveClass MutualFund the fallback is Trade, and with no filter it is Cash. The
        // fallback is kept so that a later comparison can tell whether StartMode moved the form
        // away from it.
        var fallback = InferMode(ActiveClass);
        // If StartMode is null or matches none of the cases below, the form stays on this mode and
        // the filter stays in force.
        _mode = fallback;

        // An explicit request from a section's add button wins over the filter-derived guess — the
        // guess is only right on the pages that already are in a class. "Add a transaction" needs
        // cash even when the filter is on mutual funds, where the inference would say Trade.
        switch (StartMode)
        {
            // "cash-out" needs no change to the row, because a new CashRow already starts as money
            // out.
            case "cash-out":
                _mode = Mode.Cash;
                break;
            // At this point only the first cash row exists, so flipping it to money in is enough
            // for the form to open on "Money in".
            case "cash-in":
                _mode = Mode.Cash;
                _cash[0].IsOut = false;
                break;
            case "transfer":
                _mode = Mode.Transfer;
                break;
            case "trade":
                _mode = Mode.Trade;
                break;
            case "metal":
                _mode = Mode.Metal;
                break;
            case "entry":
                _mode = Mode.Entry;
                break;
            case "asset":
                _mode = Mode.Asset;
                break;
        }

        // The filter was only a guide to *opening* the right form; it must not go on selecting
        // which accounts can be chosen once the user has changed their mind about what to add.
        if (_mode != fallback) _classFilter = null;
    }

    /// <summary>
    /// Blazor renders once before this await completes and again after it, so the metal hint picks
    /// up the rates on the second render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Any exception leaves _rates null, and the hint then shows no rates. Opening the form
        // never fails because of the rate fetch.
        try { _rates = await MetalsSvc.GetRatesAsync(); } catch { /* advisory only */ }
    }

    /// <summary>
    /// The right add form for the class the user is already looking at.
    ///
    /// Brokerage and mutual-fund folios trade in rows, gold and silver are entered by weight, and a class
    /// whose accounts take balance entries opens the deposit / scheme form. Any other class means a
    /// manual asset; with no filter, or on banking, the form opens on cash.
    /// </summary>
    private Mode InferMode(AssetClass? cls) => cls switch
    {
        null or AssetClass.Cash => Mode.Cash,
        AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund => Mode.Trade,
        AssetClass.DigitalGold or AssetClass.DigitalSilver => Mode.Metal,
        _ => Accounts.Any(a => a.AssetClass == cls
                && AccountEntryRouting.FormFor(a.Type, a.AssetClass) == EntryForm.Balance) ? Mode.Entry : Mode.Asset,
    };

    /// <summary>
    /// Changing the kind is an explicit choice to work on that kind, so the filter steers <em>only</em> the
    /// initial form — left in force, it would go on narrowing the accounts offered for the kind switched to.
    /// </summary>
    private void SetMode(Mode m)
    {
        // Clicking the mode that is already active returns here, so the opening filter is still
        // applied.
        if (_mode == m) return;
        _mode = m;
        // From here on, every account list is unfiltered. Switching from Trade under a MutualFund
        // filter to Metal, for example, offers all gold and silver accounts.
        _classFilter = null;
    }

    /// <summary>
    /// Adds one blank row to the list of the current mode only. Rows added this way take today's
    /// date.
    /// </summary>
    private void AddRow()
    {
        // The list chosen here must match the table BuildRenderTree shows for the same mode, or
        // the new row would not appear.
        switch (_mode)
        {
            case Mode.Cash: _cash.Add(new()); break;
            case Mode.Transfer: _transfer.Add(new()); break;
            case Mode.Trade: _trade.Add(new()); break;
            case Mode.Metal: _metal.Add(new()); break;
            case Mode.Entry: _entry.Add(new()); break;
            default: _asset.Add(new()); break;
        }
    }

    // ----------------------------------------------------------------- save ----

    private async Task SaveAsync()
    {
        // Clearing the error first means a message from an earlier attempt never outlives a new
        // one.
        _error = null;
        _saving = true;
        try
        {
            // Every branch below except the asset branch sends this household id with each call.
            var household = Session.HouseholdId;

            switch (_mode)
            {
                case Mode.Cash:
                {
                    // A row is sent only if it has a parsable account and an Amount above zero.
                    // Rows without both are skipped without comment and stay in _cash.
                    var entered = _cash.Where(r => Guid.TryParse(r.OwnerId, out _) && r.Amount > 0).ToList();
                    if (entered.Count == 0)
                    {
                        _error = "Add at least one row with an account and amount.";
                        _saving = false;
                        return;
                    }
                    // IsOut sets the sign, so a money-out row of 250 is saved as -250 and a
                    // money-in row as +250. A blank description becomes "Manual entry", and an
                    // unparsable category becomes null.
                    var cash = entered.Select(r => new NewTransaction(
                        AccountId: Guid.Parse(r.OwnerId), Date: r.Date,
                        SignedAmount: r.IsOut ? -r.Amount : r.Amount,
                        Description: string.IsNullOrWhiteSpace(r.Description) ? "Manual entry" : r.Description,
                        CategoryId: Guid.TryParse(r.CategoryId, out var cid) ? cid : null,
                        Source: CategorySource.Manual)).ToList();
                    // Cash is the one kind sent as a single batch call. Its rows are not removed
                    // from _cash afterwards.
                    await Txns.AddManyAsync(household, cash);
                    break;
                }

                case Mode.Transfer:
                {
                    // Both ids must parse and the amount must be above zero. Rows that fail this
                    // stay in _transfer and are not reported.
                    var entered = _transfer
                        .Where(r => Guid.TryParse(r.FromId, out _) && Guid.TryParse(r.ToId, out _) && r.Amount > 0).ToList();
                    if (entered.Count == 0)
                    {
                        _error = "Add at least one transfer with both accounts and an amount.";
                        _saving = false;
                        return;
                    }
                    // This check runs over every entered row before any transfer is sent. One bad
                    // row stops the whole batch, including the good rows.
                    if (entered.Any(r => r.FromId == r.ToId))
                    {
                        _error = "A transfer needs two different accounts.";
                        _saving = false;
                        return;
                    }
                    // Transfers are sent one call at a time, in row order. If a call throws, the
                    // rows after it are not sent. The rows before it have already gone through and
                    // leave the list, so a retry does not send them again.
                    foreach (var r in entered)
                    {
                        // A blank note is sent as null, not as an empty string.
                        await Txns.AddTransferAsync(household, Guid.Parse(r.FromId), Guid.Parse(r.ToId),
                            r.Date, r.Amount, string.IsNullOrWhiteSpace(r.Note) ? null : r.Note);
                        // The loop walks the copy held in entered, so removing the row from
                        // _transfer here does not disturb the iteration.
                        _transfer.Remove(r);
                    }
                    break;
                }

                case Mode.Trade:
                {
                    // Only rows with an account, a non-blank symbol and a positive quantity go
                    // forward. Rows with a price but no symbol are left behind without any
                    // message.
                    var entered = _trade.Where(r => Guid.TryParse(r.OwnerId, out _)
                        && !string.IsNullOrWhiteSpace(r.Symbol) && r.Quantity > 0).ToList();
                    if (entered.Count == 0)
                    {
                        _error = "Add at least one trade with an account, symbol and quantity.";
                        _saving = false;
                        return;
                    }
                    // Only the first row with a price of zero or less is used to word the message.
                    // A fund account asks for a NAV, and any other account asks for a price.
                    var missing = entered.FirstOrDefault(r => r.Price <= 0);
                    if (missing != null)
                    {
                        _error = AccountFor(missing.OwnerId)?.AssetClass == AssetClass.MutualFund
                            ? "Enter the NAV each unit was bought or sold at."
                            : "Enter the price each unit was traded at.";
                        _saving = false;
                        return;
                    }
                    foreach (var r in entered)
                    {
                        // The symbol is trimmed and upper-cased, so " aapl " is sent as "AAPL".
                        // Fees are sent as zero, ISIN and FX rate as null, and the name and
                        // currency exactly as the row holds them.
                        await EquityCommit.AddTradeAsync(
                            householdId: household,
                            accountId: Guid.Parse(r.OwnerId),
                            symbol: r.Symbol.Trim().ToUpperInvariant(),
                            name: r.Name,
                            isin: null,
                            currency: r.Currency,
                            tradeDate: r.Date,
                            type: r.Side,
                            quantity: r.Quantity,
                            price: r.Price,
                            fees: 0,
                            fxRateToInr: null,
                            kind: AccountFor(r.OwnerId)?.AssetClass == AssetClass.MutualFund
                                ? Domain.Enums.SecurityKind.MutualFund
                                : Domain.Enums.SecurityKind.Equity);
                        // Each saved trade leaves the list at once. If a later trade throws, the
                        // earlier trades are not offered again.
                        _trade.Remove(r);
                    }
                    break;
                }

                case Mode.Metal:
                {
                    // What the row *computes* as the effective rate has no input of its own, so it
                    // can never be sent as the rate — the implied-rate rule is enforced by there being
                    // nothing here for a caller to supply wrongly.
                    var entered = _metal.Where(r => Guid.TryParse(r.OwnerId, out _)).ToList();
                    // Unlike the other kinds, a metal row only needs an account to be counted.
                    // Amount and weight are then required on every such row, not just filtered.
                    if (entered.Count == 0)
                    {
                        _error = "Choose the gold or silver account this went into.";
                        _saving = false;
                        return;
                    }
                    // Any one counted row with a zero or negative amount stops every metal row
                    // from being sent.
                    if (entered.Any(r => r.Amount <= 0))
                    {
                        _error = "Enter the amount of money that moved.";
                        _saving = false;
                        return;
                    }
                    // Weight is checked after amount, so a row missing both gets the amount
                    // message first.
                    if (entered.Any(r => r.Grams <= 0))
                    {
                        _error = "Enter the weight in grams that bought or sold.";
                        _saving = false;
                        return;
                    }
                    foreach (var r in entered)
                    {
                        // The service receives the rupee amount and the grams as typed. The
                        // per-gram figure shown in the table is never passed to it.
                        await MetalsSvc.RecordAsync(
                            householdId: household,
                            accountId: Guid.Parse(r.OwnerId),
                            date: r.Date,
                            type: r.Side,
                            amountInr: r.Amount,
                            grams: r.Grams,
                            note: string.IsNullOrWhiteSpace(r.Note) ? null : r.Note);
                        // As with the other one-at-a-time kinds, rows already recorded are gone
                        // from the list if a later row throws.
                        _metal.Remove(r);
                    }
                    break;
                }

                case Mode.Entry:
                {
                    // The saved kind is whatever r.Kind holds. Choosing the account through the
                    // selector keeps it within that account's kinds by way of SetEntryAccount.
                    var entered = _entry.Where(r => Guid.TryParse(r.OwnerId, out _) && r.Amount > 0).ToList();
                    if (entered.Count == 0)
                    {
                        _error = "Add at least one row with an account and amount.";
                        _saving = false;
                        return;
                    }
                    foreach (var r in entered)
                    {
                        await Entries.AddAsync(household, Guid.Parse(r.OwnerId), r.Date, r.Kind, r.Amount,
                            string.IsNullOrWhiteSpace(r.Note) ? null : r.Note);
                        _entry.Remove(r);
                    }
                    break;
                }

                // This branch runs for Mode.Asset. Here OwnerId is the id of a manual asset, not
                // of an account.
                default:
                {
                    var entered = _asset.Where(r => Guid.TryParse(r.OwnerId, out _) && r.Amount > 0).ToList();
                    if (entered.Count == 0)
                    {
                        _error = "Add at least one row with an asset and amount.";
                        _saving = false;
                        return;
                    }
                    foreach (var r in entered)
                    {
                        // The household id is not sent with this call; the asset id alone
                        // identifies the target.
                        await AssetsSvc.AddTransactionAsync(Guid.Parse(r.OwnerId), r.Date, r.Flow, r.Amount,
                            string.IsNullOrWhiteSpace(r.Note) ? null : r.Note);
                        _asset.Remove(r);
                    }
                    break;
                }
            }

            // This is reached only after the mode's branch finishes without returning early or
            // throwing. _saving is left set when this runs.
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // The exception text goes straight into the form's error line. Rows already sent
            // before the failure have been removed from their list.
            _error = ex.Message;
            _saving = false;
        }
    }

    /// <summary>
    /// These strings must match the option values "out" and "in" in the cash Direction select.
    /// </summary>
    private static string Direction(bool isOut) => isOut ? "out" : "in";
    /// <summary>
    /// Only the exact value "in" makes the row money in. Null, "out" or any other value gives money
    /// out.
    /// </summary>
    private static void SetDirection(CashRow row, string? value) => row.IsOut = value != "in";

    /// <summary>
    /// Category groups are ordered by their Kind enum value. Income and Transfer get their own
    /// labels, and every other kind is shown under "Expenses".
    /// </summary>
    private static string KindLabel(CategoryKind kind) => kind switch
    {
        CategoryKind.Income => "Income",
        CategoryKind.Transfer => "Transfer",
        _ => "Expenses",
    };

    /// <summary>
    /// The entry rows offer only the kinds their account accepts; with no account chosen there are none.
    /// </summary>
    private IReadOnlyList<AccountEntryKind> KindsFor(EntryRow r)
    {
        // A row with no account, or with an id that matches no account, gets an empty list, and
        // EntryTable then disables the kind select.
        var account = AccountFor(r.OwnerId);
        return account is null
            ? Array.Empty<AccountEntryKind>()
            : Entries.KindsFor(account.Type, account.AssetClass);
    }

    /// <summary>Changing the account re-validates the chosen kind against what that account now accepts.</summary>
    private void SetEntryAccount(EntryRow r, string? accountId)
    {
        // A null selection is stored as "", which is the "Choose…" option, and that gives KindsFor
        // an empty list.
        r.OwnerId = accountId ?? "";
        var kinds = KindsFor(r);
        // If the account accepts kinds A and B and the row held C, the row moves to A. An already
        // valid kind is kept. With no kinds, Kind is left as it was.
        if (kinds.Count > 0 && !kinds.Contains(r.Kind)) r.Kind = kinds[0];
    }

    /// <summary>
    /// Any metal value other than Gold is named "silver". A stale known rate gets " (cached)"
    /// added, and an unknown rate gives "… rate unavailable" with no figure.
    /// </summary>
    private static string RateHint(MetalRate rate)
    {
        var name = rate.Metal == Metal.Gold ? "gold" : "silver";
        return rate.IsKnown
            ? $"{name} {Services.Money.InCurrency(rate.PerGram, "INR", 2)}/g{(rate.IsStale ? " (cached)" : "")}"
            : $"{name} rate unavailable";
    }

    /// <summary>
    /// Fills the heading, so Trade mode reads "Add a trade". Asset mode falls to the default
    /// branch.
    /// </summary>
    private string ModeNoun => _mode switch
    {
        Mode.Cash => "a transaction",
        Mode.Transfer => "a transfer",
        Mode.Trade => "a trade",
        Mode.Metal => "a gold / silver purchase",
        Mode.Entry => "a deposit / scheme entry",
        _ => "an asset buy / sell",
    };

    // --------------------------------------------------------------- markup ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–53 belong to this method only. Each helper opens its own region, so
        // the numbers inside a helper can start again at 0 without clashing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card add-panel");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "add-head");
        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "add-title");
        builder.AddContent(6, "Add ");
        builder.AddContent(7, ModeNoun);
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "add-x");
        // The header close button forwards straight to the parent's OnCancel. Unlike the Cancel
        // button below, it is not disabled while a save runs.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(11, "aria-label", "Close");
        builder.AddContent(12, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "add-modes");
        // Each button gets its own sequence number because each opens a separate region. Reusing
        // one number would make the renderer diff the six buttons as a single frame.
        ModeButton(builder, 15, Mode.Cash, "Cash in / out");
        ModeButton(builder, 16, Mode.Transfer, "Transfer");
        ModeButton(builder, 17, Mode.Trade, "Investment trade");
        ModeButton(builder, 18, Mode.Metal, "Digital gold / silver");
        ModeButton(builder, 19, Mode.Entry, "Deposit / scheme / loan");
        ModeButton(builder, 20, Mode.Asset, "Asset buy / sell");
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "add-scroll");
        // This switch must pick the same mode-to-table pairing as AddRow and SaveAsync, so that
        // the rows shown are the rows added and saved.
        switch (_mode)
        {
            case Mode.Cash: CashTable(builder, 23); break;
            case Mode.Transfer: TransferTable(builder, 24); break;
            case Mode.Trade: TradeTable(builder, 25); break;
            case Mode.Metal: MetalTable(builder, 26); break;
            case Mode.Entry: EntryTable(builder, 27); break;
            default: AssetTable(builder, 28); break;
        }
        builder.CloseElement();

        // The empty-state note is shown under an empty selector; it does not replace the table.
        if (!OwnersAvailable)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "add-empty");
            builder.AddContent(31, NoOwnersMessage);
            builder.CloseElement();
        }
        if (_error != null)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "add-error");
            builder.AddContent(34, _error);
            builder.CloseElement();
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "add-actions");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn");
        // Add row stays enabled during a save, and it adds to the current mode's list.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        builder.AddMarkupContent(40, "＋ Add row");
        builder.CloseElement();
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "add-actions__right");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "btn");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        // Rendering a false boolean attribute leaves it off the element, so the button is enabled
        // when _saving is false.
        builder.AddAttribute(46, "disabled", _saving);
        builder.AddContent(47, "Cancel");
        builder.CloseElement();
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "btn btn--accent");
        // SaveAsync is async. The callback awaits it, and the component re-renders when it
        // finishes, which shows any error or clears the Saving… label.
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(51, "disabled", _saving);
        builder.AddContent(52, _saving ? "Saving…" : "Save");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        // The style block is added as a sibling after the panel's outer div, not inside it.
        builder.AddMarkupContent(53, Styles);
    }

    /// <summary>
    /// Each call captures its own mode value in the lambda, so a button always switches to the kind
    /// on its label.
    /// </summary>
    private void ModeButton(RenderTreeBuilder builder, int seq, Mode mode, string label)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        // The active button gets the extra "add-mode--on" class; the others get a trailing space.
        builder.AddAttribute(1, "class", "add-mode " + (_mode == mode ? "add-mode--on" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Cash rows offer bank accounts and broker cash alike. The class filter never narrows this
    /// list.
    /// </summary>
    private void CashTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>Account</th><th>Description</th><th>Direction</th><th class=\"num\">Amount</th><th>Category</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        // Every row reuses the same sequence numbers and no key is set, so Blazor matches rows by
        // their position in the list.
        foreach (var r in _cash)
        {
            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);
            // Each option is the account's Guid with its cash label, and choosing one stores the
            // Guid's string form in OwnerId.
            SelectCell(builder, 6, "Account", r.OwnerId, v => r.OwnerId = v,
                CashAccounts.Select(a => (a.Id, CashAccountLabel(a))));
            TextCell(builder, 7, "Description", "e.g. Groceries", r.Description, v => r.Description = v);

            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "data-label", "Direction");
            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "value", Direction(r.IsOut));
            // This select uses a plain change handler, not a binder, because it converts the
            // "out"/"in" text to the boolean IsOut.
            builder.AddAttribute(12, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDirection(r, e.Value?.ToString())));
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", "out");
            builder.AddContent(15, "Money out");
            builder.CloseElement();
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", "in");
            builder.AddContent(18, "Money in");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The step only sets the browser's increment. SaveAsync still ignores any row whose
            // amount is not above zero.
            NumberCell(builder, 19, "Amount", "0.01", r.Amount, v => r.Amount = v);

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "data-label", "Category");
            builder.OpenElement(22, "select");
            // The first option has an empty value, so an unset CategoryId shows "—" and saves as
            // no category.
            builder.AddAttribute(23, "value", BindConverter.FormatValue(r.CategoryId));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, v => r.CategoryId = v ?? "", r.CategoryId));
            // Marking "value" as the attribute that the change binder updates lets the renderer
            // keep the DOM value in step with the bound field.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(25, "option");
            builder.AddAttribute(26, "value");
            builder.AddMarkupContent(27, "—");
            builder.CloseElement();
            foreach (var group in Categories.GroupBy(c => c.Kind).OrderBy(g => g.Key))
            {
                builder.OpenElement(28, "optgroup");
                builder.AddAttribute(29, "label", KindLabel(group.Key));
                // Display.CategoryOptions supplies the category and its option text for each entry
                // in the group. Each option's value is the category Id, which SaveAsync parses
                // back.
                foreach (var (category, text) in Display.CategoryOptions(group))
                {
                    builder.OpenElement(30, "option");
                    builder.AddAttribute(31, "value", category.Id);
                    builder.AddContent(32, text);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The remove button is disabled when only one row is left, so the table never loses
            // its last row through this button.
            RemoveCell(builder, 33, () => _cash.Remove(r), _cash.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Both selectors list every account, including credit cards and brokers. Picking the same
    /// account on both sides is caught only at save.
    /// </summary>
    private void TransferTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>From account</th><th>To account</th><th class=\"num\">Amount</th><th>Note</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        foreach (var r in _transfer)
        {
            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);
            SelectCell(builder, 6, "From account", r.FromId, v => r.FromId = v,
                AllAccounts.Select(a => (a.Id, CashAccountLabel(a))));
            SelectCell(builder, 7, "To account", r.ToId, v => r.ToId = v,
                AllAccounts.Select(a => (a.Id, CashAccountLabel(a))));
            NumberCell(builder, 8, "Amount", "0.01", r.Amount, v => r.Amount = v);
            TextCell(builder, 9, "Note", "optional", r.Note, v => r.Note = v);
            RemoveCell(builder, 10, () => _transfer.Remove(r), _transfer.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The hint is static and shows for every transfer row set.
        builder.AddMarkupContent(11, "<p class=\"add-hint\">Moving money between your own accounts — counted as neither income nor spending. A payment to a credit card lowers its balance; funding a broker adds to its cash.</p>");
        builder.CloseRegion();
    }

    /// <summary>
    /// What each row offers follows the account chosen on that row: fund folios search funds in
    /// units at a NAV, and broker accounts search stocks in shares at a price.
    /// </summary>
    private void TradeTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>Account</th><th>Symbol / code</th><th>Name</th><th>Side</th><th class=\"num\">Qty / units</th><th class=\"num\">Price / NAV</th><th>Ccy</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        foreach (var r in _trade)
        {
            // This is worked out again on each render, so changing a row's account switches its
            // placeholders, labels and lookup kind on the next render.
            var isFund = AccountFor(r.OwnerId)?.AssetClass == AssetClass.MutualFund;

            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);
            // Unlike the cash list, this list honours the opening class filter until the mode is
            // changed.
            SelectCell(builder, 6, "Account", r.OwnerId, v => r.OwnerId = v,
                TradeAccounts.Select(a => (a.Id, a.Name)));

            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "data-label", "Symbol / code");
            builder.OpenComponent<SecurityPicker>(9);
            builder.AddComponentParameter(10, "Placeholder", isFund ? "Fund or AMFI code" : "Name or ticker");
            builder.AddComponentParameter(11, "Lookup", isFund ? SecurityPicker.Kind.Funds : SecurityPicker.Kind.Stocks);
            // A row with no account gives a null market.
            builder.AddComponentParameter(12, "Market", MarketOf(r.OwnerId));
            // Picking a listing overwrites the row's Name and Currency. The symbol itself arrives
            // separately through ValueChanged.
            builder.AddComponentParameter(13, "OnPicked", EventCallback.Factory.Create<SecurityListingDto>(this, l =>
            {
                r.Name = l.Name;
                r.Currency = l.Currency;
            }));
            builder.AddComponentParameter(14, "Value", r.Symbol);
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => r.Symbol = v));
            builder.CloseComponent();
            builder.CloseElement();

            // The placeholder text only shows the user what to type; it is never saved.
            TextCell(builder, 16, "Name", isFund ? "Parag Parikh Flexi Cap" : "Apple Inc", r.Name, v => r.Name = v);
            SideCell(builder, 17, r.Side, v => r.Side = v);
            // Quantity allows four decimal places in the browser, which suits fractional fund
            // units.
            NumberCell(builder, 18, isFund ? "Units" : "Qty", "0.0001", r.Quantity, v => r.Quantity = v);
            NumberCell(builder, 19, isFund ? "NAV" : "Price", "0.01", r.Price, v => r.Price = v);

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "data-label", "Currency");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "class", "add-ccy");
            // The add-ccy style upper-cases the text only on screen; the value bound to Currency
            // is kept exactly as typed.
            builder.AddAttribute(24, "value", BindConverter.FormatValue(r.Currency));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, v => r.Currency = v ?? "", r.Currency));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Each trade row has its own remove button, disabled when only one trade row is left.
            RemoveCell(builder, 26, () => _trade.Remove(r), _trade.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "<p class=\"add-hint\">A mutual fund folio is bought in <b>units at a NAV</b>, a broker account in shares at a price —\r\n                pick the account first and the fields follow it.</p>");
        builder.CloseRegion();
    }

    /// <summary>
    /// The money amount and the weight are typed in, and the per-gram column is derived from them
    /// and is read-only.
    /// </summary>
    private void MetalTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>Account</th><th>Side</th><th class=\"num\">Amount (₹)</th><th class=\"num\">Weight (g)</th><th class=\"num\">Rate / g</th><th>Note</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        foreach (var r in _metal)
        {
            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);
            SelectCell(builder, 6, "Account", r.OwnerId, v => r.OwnerId = v,
                MetalAccounts.Select(a => (a.Id, MetalAccountLabel(a))));
            SideCell(builder, 7, r.Side, v => r.Side = v);
            NumberCell(builder, 8, "Amount (₹)", "0.01", r.Amount, v => r.Amount = v);
            NumberCell(builder, 9, "Weight (g)", "0.0001", r.Grams, v => r.Grams = v);

            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "data-label", "Rate / g");
            builder.AddAttribute(12, "class", "num quiet");
            // The rate cell shows Amount / Grams only when both are positive. 7500 ₹ for 1.25 g
            // shows 6000 per gram, and an empty amount or weight shows "—".
            builder.AddContent(13, r.RatePerGram is { } rate ? Money.InCurrency(rate, "INR", 2) : "—");
            builder.CloseElement();

            TextCell(builder, 14, "Note", "optional", r.Note, v => r.Note = v);
            RemoveCell(builder, 15, () => _metal.Remove(r), _metal.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "add-hint");
        builder.AddMarkupContent(18, "\r\n                Enter it the way the provider states it — the money that left and the weight it bought.\r\n");
        // The rates line is added only after the fetch in OnInitializedAsync has succeeded.
        if (_rates is { } rates)
        {
            builder.AddContent(19, "Today: ");
            builder.AddContent(20, RateHint(rates.Gold));
            builder.AddMarkupContent(21, " · ");
            builder.AddContent(22, RateHint(rates.Silver));
            builder.AddContent(23, ".");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The account select here uses its own handler, not SelectCell, so that choosing an account
    /// also resets the entry kind.
    /// </summary>
    private void EntryTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>Account</th><th>Entry</th><th class=\"num\">Amount</th><th>Note</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        foreach (var r in _entry)
        {
            // The kinds are worked out once per row per render and then used for both the disabled
            // state and the options.
            var kinds = KindsFor(r);

            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "data-label", "Account");
            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "value", r.OwnerId);
            // Going through SetEntryAccount, not a plain binder, is what keeps r.Kind among the
            // chosen account's kinds.
            builder.AddAttribute(10, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetEntryAccount(r, e.Value?.ToString())));
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value");
            builder.AddMarkupContent(13, "Choose…");
            builder.CloseElement();
            // Only accounts for which the entry service lists at least one kind appear here,
            // filtered by class until the mode changes.
            foreach (var account in EntryAccounts)
            {
                builder.OpenElement(14, "option");
                builder.AddAttribute(15, "value", account.Id);
                builder.AddContent(16, account.Name);
                builder.AddContent(17, " (");
                // Each option shows the account name followed by its type label in brackets.
                builder.AddContent(18, Display.AccountTypeLabel(account.Type));
                builder.AddContent(19, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "data-label", "Entry");
            builder.OpenElement(22, "select");
            // With no kinds the select is disabled and has no options. The row's Kind still holds
            // a value, and that value is saved if the row is submitted.
            builder.AddAttribute(23, "disabled", kinds.Count == 0);
            builder.AddAttribute(24, "value", BindConverter.FormatValue(r.Kind));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder<AccountEntryKind>(this, v => r.Kind = v, r.Kind));
            builder.SetUpdatesAttributeName("value");
            foreach (var kind in kinds)
            {
                builder.OpenElement(26, "option");
                // Option values are the enum values, which the AccountEntryKind binder parses back
                // when the selection changes.
                builder.AddAttribute(27, "value", kind);
                builder.AddContent(28, AccountEntryRouting.Label(kind));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            NumberCell(builder, 29, "Amount", "0.01", r.Amount, v => r.Amount = v);
            TextCell(builder, 30, "Note", "optional", r.Note, v => r.Note = v);
            RemoveCell(builder, 31, () => _entry.Remove(r), _entry.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "<p class=\"add-hint\">\r\n                Deposits, retirement schemes, policies and loans carry a balance rather than holdings.\r\n                An interest credit or a contribution raises it; a withdrawal lowers it. On a loan, the\r\n                <b>principal</b> half of an EMI pays down what you owe and the <b>interest</b> half is the cost of it.\r\n            </p>");
        builder.CloseRegion();
    }

    /// <summary>
    /// Manual assets are listed by name from AssetOptions. Each row's OwnerId holds an asset id.
    /// </summary>
    private void AssetTable(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table add-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Date</th><th>Asset</th><th>Side</th><th class=\"num\">Amount</th><th>Note</th><th></th></tr></thead>");
        builder.OpenElement(3, "tbody");
        foreach (var r in _asset)
        {
            builder.OpenElement(4, "tr");
            DateCell(builder, 5, r.Date, v => r.Date = v);
            SelectCell(builder, 6, "Asset", r.OwnerId, v => r.OwnerId = v,
                AssetOptions.Select(m => (m.Id, m.Name)));

            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "data-label", "Side");
            builder.OpenElement(9, "select");
            // The binder converts the selected option's text back into an AssetFlow. The two
            // options carry the Buy and Sell enum values.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(r.Flow));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder<AssetFlow>(this, v => r.Flow = v, r.Flow));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", AssetFlow.Buy);
            builder.AddContent(14, "Buy more");
            builder.CloseElement();
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", AssetFlow.Sell);
            builder.AddContent(17, "Sell");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            NumberCell(builder, 18, "Amount", "0.01", r.Amount, v => r.Amount = v);
            TextCell(builder, 19, "Note", "optional", r.Note, v => r.Note = v);
            RemoveCell(builder, 20, () => _asset.Remove(r), _asset.Count == 1);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The date is written and read in yyyy-MM-dd with the invariant culture, which is the value
    /// format an HTML date input uses, whatever the server culture.
    /// </summary>
    private void DateCell(RenderTreeBuilder builder, int seq, DateOnly value, Action<DateOnly> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "data-label", "Date");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "date");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder is given the same format string and culture as the formatted value, so
        // reading the date back matches how it was written.
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, set, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void TextCell(RenderTreeBuilder builder, int seq, string label, string placeholder, string value, Action<string> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "data-label", label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "placeholder", placeholder);
        builder.AddAttribute(4, "value", BindConverter.FormatValue(value));
        // A cleared text box sends null, and this turns it into "", so string fields on the rows
        // are never null.
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, v => set(v ?? ""), value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void NumberCell(RenderTreeBuilder builder, int seq, string label, string step, decimal value, Action<decimal> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "data-label", label);
        builder.AddAttribute(2, "class", "num");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "number");
        builder.AddAttribute(5, "step", step);
        // The invariant culture keeps "." as the decimal separator, which a number input expects.
        // The value 12.5 is written as "12.5" under any server culture.
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        // Parsing back with the same culture means "12.5" becomes 12.5m and is not read under a
        // culture that uses a comma.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Options are (Guid, text) pairs, and the value bound back to the row is the Guid's string
    /// form. A null selection becomes "".
    /// </summary>
    private void SelectCell(RenderTreeBuilder builder, int seq, string label, string value, Action<string> set,
        IEnumerable<(Guid Id, string Text)> options)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "data-label", label);
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, v => set(v ?? ""), value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(5, "option");
        // The leading "Choose…" option has an empty value, so a row with no owner shows it. An
        // empty string never parses as a Guid at save.
        builder.AddAttribute(6, "value");
        builder.AddMarkupContent(7, "Choose…");
        builder.CloseElement();
        foreach (var (id, text) in options)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", id);
            builder.AddContent(10, text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by the trade and metal tables. The options carry the TradeType values that the binder
    /// converts back.
    /// </summary>
    private void SideCell(RenderTreeBuilder builder, int seq, TradeType value, Action<TradeType> set)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "data-label", "Side");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", TradeType.Buy);
        builder.AddContent(7, "Buy");
        builder.CloseElement();
        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", TradeType.Sell);
        builder.AddContent(10, "Sell");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The remove action comes from the caller and takes that row out of its list. onlyRow disables
    /// the button, so the last remaining row cannot be removed this way.
    /// </summary>
    private void RemoveCell(RenderTreeBuilder builder, int seq, Action remove, bool onlyRow)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "add-remove");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "add-x");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remove));
        // Passing a boolean means the disabled attribute is left off entirely when more than one
        // row exists.
        builder.AddAttribute(5, "disabled", onlyRow);
        builder.AddContent(6, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Rendered as raw markup at the end of BuildRenderTree. On narrow screens the media block
    /// hides the table header and turns each td's data-label into a caption, so every row reads as
    /// a labelled card.
    /// </summary>
    private const string Styles = """
        <style>
            .add-panel { margin-bottom:1.2rem; }
            .add-head { display:flex; justify-content:space-between; align-items:center; margin-bottom:0.8rem; }
            .add-title { font-size:var(--step-lg); font-weight:600; margin:0; }
            .add-x { background:none; border:none; color:var(--text-muted); font-size:1.3rem; cursor:pointer; line-height:1; }
            .add-x:hover:not(:disabled) { color:var(--loss); }
            .add-x:disabled { opacity:0.3; cursor:default; }
            .add-modes { display:flex; gap:0.4rem; margin-bottom:1rem; flex-wrap:wrap; }
            .add-mode { padding:0.4rem 0.9rem; border-radius:99px; border:1px solid var(--border); background:var(--surface-solid); color:var(--text-muted); font-weight:700; font-size:var(--step-sm); cursor:pointer; }
            .add-mode--on { color:var(--text-strong); border-color:var(--accent); background:var(--accent-soft); }
            .add-scroll { overflow-x:auto; }
            .add-table input, .add-table select { padding:0.4rem 0.5rem; font-size:var(--step-sm); width:100%; box-sizing:border-box; }
            .add-table input[type=date] { min-width:130px; }
            .add-ccy { text-transform:uppercase; max-width:70px; }
            .add-error { color:var(--loss); font-weight:600; margin:0.6rem 0 0; }
            .add-empty { color:var(--text-tertiary); font-size:var(--step-sm); line-height:1.5; margin:0.6rem 0 0;
                padding:0.7rem 0.9rem; border-radius:11px; background:var(--surface-2); border:1px solid var(--border); }
            .add-hint { color:var(--text-muted); font-size:var(--step-sm); margin:0.6rem 0 0; }
            .add-actions { display:flex; justify-content:space-between; align-items:center; margin-top:1rem; gap:0.6rem; }
            .add-actions__right { display:flex; gap:0.6rem; }

            /* ---- Mobile: stack the table into labelled fields, one card per row ---- */
            @media (max-width:640px) {
                .add-scroll { overflow-x:visible; }
                .add-table thead { display:none; }
                .add-table, .add-table tbody, .add-table tr, .add-table td { display:block; width:100%; }
                .add-table tr { border:1px solid var(--border); border-radius:12px; padding:0.9rem; margin-bottom:0.9rem; background:var(--surface-2); }
                .add-table td { padding:0.4rem 0; border:none; text-align:left; }
                .add-table td.num { text-align:left; }
                .add-table td::before { content:attr(data-label); display:block; font-size:var(--step-xs); text-transform:uppercase;
                    letter-spacing:0.06em; color:var(--text-muted); font-weight:700; margin-bottom:0.25rem; }
                .add-table td.add-remove { text-align:right; padding-top:0; }
                .add-table td.add-remove::before { display:none; }
                .add-table input, .add-table select { padding:0.6rem; font-size:var(--step-md); }
                .add-table input[type=date] { min-width:0; }
                .add-ccy { max-width:none; }
                .add-modes { overflow-x:auto; flex-wrap:nowrap; -webkit-overflow-scrolling:touch; padding-bottom:0.2rem; }
                .add-mode { flex-shrink:0; }
                .add-actions { flex-direction:column-reverse; align-items:stretch; }
                .add-actions__right { display:flex; }
                .add-actions__right .btn { flex:1; }
                .add-actions > .btn { width:100%; }
            }
        </style>
        """;
}
