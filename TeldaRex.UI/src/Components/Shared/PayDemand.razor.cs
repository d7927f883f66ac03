/*
 * A Blazor component that builds a payment form by hand and records one payment against a property
 * with a single call to the funding service. On initialization it fills the amount from
 * Outstanding and loads the household's cash bank accounts and its INR holdings that have units
 * left. Each render shows extra fields only for the chosen funding source. SaveAsync checks the
 * fields that source needs, builds a sale when the money came from selling a holding, calls
 * PayAsync, then raises OnPaid. Any exception during saving becomes the error text on the form,
 * and one account id backs both the paying-account and proceeds-account pickers.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Record a payment against whatever the property still owes. Pick where the money came from,
/// the amount, the date, and what it settled, and the payment is recorded in a single call.
/// </summary>
public class PayDemand : ComponentBase
{
    /// <summary>
    /// The form a specific demand opens with: pay that demand's remainder, dated today. We do not
    /// know what the builder asked for — the amount below is the balance left against it, which is
    /// what is actually outstanding.
    /// </summary>
    [Parameter, EditorRequired] public Guid PropertyId { get; set; }
    /// <summary>
    /// DemandId and CostLineId go unchanged into FundingInput; nothing here requires either to be
    /// set.
    /// </summary>
    [Parameter] public Guid? DemandId { get; set; }
    [Parameter] public Guid? CostLineId { get; set; }
    /// <summary>What this is being paid into, for the heading above it.</summary>
    [Parameter] public string Target { get; set; } = "";
    /// <summary>
    /// Shown in the heading and copied into _amount once at initialization, so a later change to
    /// this parameter does not overwrite an amount the user has typed.
    /// </summary>
    [Parameter] public decimal Outstanding { get; set; }

    /// <summary>
    /// Session supplies the HouseholdId that every service call here is scoped to.
    /// </summary>
    [Inject] AppSession Session { get; set; } = default!;
    [Inject] EquityQueryService Equity { get; set; } = default!;
    [Inject] IAccountService Accounts { get; set; } = default!;
    [Inject] IFundingService Funding { get; set; } = default!;

    [Parameter] public EventCallback OnPaid { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Both lists start empty so a render that happens before OnInitializedAsync finishes its
    /// awaits still has something to loop over.
    /// </summary>
    IReadOnlyList<AccountSummary> _banks = Array.Empty<AccountSummary>();
    IReadOnlyList<HoldingView> _holdings = Array.Empty<HoldingView>();

    /// <summary>
    /// The units, price and fees are read only when the source is an investment sale, but they keep
    /// their values if the user switches source and back.
    /// </summary>
    DateTime _date = DateTime.Today;
    decimal _amount;
    decimal _units;
    decimal _price;
    decimal _fees;
    /// <summary>
    /// Holds a Guid as text, with "" meaning no account picked; SaveAsync parses it.
    /// </summary>
    string _accountId = "";
    /// <summary>
    /// Matches Key(h) of one entry in _holdings, or "" when none is picked.
    /// </summary>
    string _holdingKey = "";
    FundingSource _source = FundingSource.BankAccount;
    string _note = "";

    /// <summary>
    /// Cleared at the start of each save and set from the message of any exception it throws.
    /// </summary>
    string? _error;
    /// <summary>
    /// True while a save is running; it disables both buttons and changes the save label.
    /// </summary>
    bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match elements between renders
        // by position; reordering or reusing them here would confuse that diff.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card pay");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pay__head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "section-label");
        builder.AddContent(6, "Pay ");
        builder.AddContent(7, Target);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "pay__due num");
        builder.AddContent(10, Money.Inr0(Outstanding));
        builder.AddContent(11, " outstanding");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pay__grid");

        // NumberField opens a region at sequence 14, so its own numbering can restart at 0 without
        // clashing with the numbers used here.
        NumberField(builder, 14, "pay__field--amount", "Amount (₹)", "1", _amount, (decimal v) => _amount = v);

        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "field pay__field pay__field--date");
        builder.AddMarkupContent(17, "<span>Paid on</span>");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "date");
        // The date input exchanges its value as yyyy-MM-dd, so the value is formatted in that
        // shape with the invariant culture, whatever the user's locale.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses with the same format, and SetUpdatesAttributeName tells the renderer
        // that this onchange updates the value attribute.
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => _date = v, _date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "field pay__field pay__field--source");
        builder.AddMarkupContent(24, "<span>Paid from</span>");
        builder.OpenElement(25, "select");
        // The options carry FundingSource values, so the binder can parse the chosen option back
        // into the enum and store it in _source.
        builder.AddAttribute(26, "value", BindConverter.FormatValue(_source));
        builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (FundingSource v) => _source = v, _source));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(28, "option");
        builder.AddAttribute(29, "value", (object)FundingSource.BankAccount);
        builder.AddContent(30, "Bank account");
        builder.CloseElement();
        builder.OpenElement(31, "option");
        builder.AddAttribute(32, "value", (object)FundingSource.InvestmentSale);
        builder.AddContent(33, "Selling an investment");
        builder.CloseElement();
        builder.OpenElement(34, "option");
        builder.AddAttribute(35, "value", (object)FundingSource.Other);
        builder.AddContent(36, "Somewhere else (gift, cash)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Only the bank and sale sources add fields; choosing Other leaves just amount, date,
        // source and note.
        if (_source == FundingSource.BankAccount)
        {
            builder.OpenElement(37, "label");
            builder.AddAttribute(38, "class", "field pay__field pay__field--account");
            builder.AddMarkupContent(39, "<span>Bank account</span>");
            // This picker and the proceeds picker below both bind _accountId, so an account picked
            // in one is still selected after switching source.
            AccountSelect(builder, 40, "Pick an account…");
            builder.CloseElement();
        }
        else if (_source == FundingSource.InvestmentSale)
        {
            builder.OpenElement(41, "label");
            builder.AddAttribute(42, "class", "field pay__field pay__field--holding pay__field--wide");
            builder.AddMarkupContent(43, "<span>Holding sold</span>");
            builder.OpenElement(44, "select");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(_holdingKey));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _holdingKey = v, _holdingKey));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", "");
            builder.AddContent(49, "Pick a holding…");
            builder.CloseElement();
            // One option per holding, valued by Key so two rows for the same symbol in different
            // accounts stay distinct.
            foreach (var h in _holdings)
            {
                builder.OpenElement(50, "option");
                builder.AddAttribute(51, "value", Key(h));
                // The format drops trailing zeros, so a quantity of 12.5000 shows as 12.5.
                builder.AddContent(52, $"{h.Symbol} · {h.AccountName} · {h.Quantity.ToString("0.####")} units");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            NumberField(builder, 53, "pay__field--units", "Units sold", "0.0001", _units, (decimal v) => _units = v);
            NumberField(builder, 54, "pay__field--price", "Price per unit (₹)", "0.01", _price, (decimal v) => _price = v);
            NumberField(builder, 55, "pay__field--fees", "Charges (₹)", "0.01", _fees, (decimal v) => _fees = v);

            builder.OpenElement(56, "label");
            builder.AddAttribute(57, "class", "field pay__field pay__field--proceeds");
            builder.AddMarkupContent(58, "<span>Proceeds credited to</span>");
            AccountSelect(builder, 59, "Pick a bank account…");
            builder.CloseElement();

            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "pay__hint");
            builder.AddContent(62, "The sale is booked against your oldest units, so the realised gain and its tax bucket show under Investments. Proceeds: ");
            builder.OpenElement(63, "b");
            builder.AddAttribute(64, "class", "num");
            // Live preview of units × price − charges, floored at zero: 10 units at 250 with 20 in
            // charges gives 2480; if charges exceed the sale value, 0 is shown.
            builder.AddContent(65, Money.Inr0(Math.Max(0m, _units * _price - _fees)));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "field pay__field pay__field--notes pay__field--wide");
        builder.AddMarkupContent(68, "<span>Note</span>");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "placeholder", "optional");
        builder.AddAttribute(71, "value", BindConverter.FormatValue(_note));
        builder.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _note = v, _note));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "set-note pay__error");
            builder.AddContent(75, _error);
            builder.CloseElement();
        }

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "pay__actions");
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "btn pay__cancel");
        // Cancel hands straight to the parent's OnCancel and changes nothing here.
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(81, "disabled", _busy);
        builder.AddContent(82, "Cancel");
        builder.CloseElement();
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "btn btn--accent pay__save");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Save stays disabled while the amount is zero or negative; SaveAsync does not check the
        // amount again itself.
        builder.AddAttribute(86, "disabled", _busy || _amount <= 0);
        builder.AddContent(87, _busy ? "Recording…" : "Record payment");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>A labelled number input bound to one of the form's amounts.</summary>
    void NumberField(RenderTreeBuilder builder, int sequence, string modifier, string label, string step,
                     decimal value, Action<decimal> set)
    {
        // The region gives this helper its own sequence space, so it can be called several times
        // with different base numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "field pay__field " + modifier);
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "num");
        builder.AddAttribute(6, "type", "number");
        builder.AddAttribute(7, "step", step);
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        // Parsing with the invariant culture reads the dot decimal separator that number inputs
        // use, independent of the server culture.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The bank-account picker; both the paying account and the proceeds account share one value.</summary>
    void AccountSelect(RenderTreeBuilder builder, int sequence, string prompt)
    {
        // Same region technique as NumberField, letting two pickers sit at different base
        // sequences.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "value", BindConverter.FormatValue(_accountId));
        builder.AddAttribute(2, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _accountId = v, _accountId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(3, "option");
        builder.AddAttribute(4, "value", "");
        builder.AddContent(5, prompt);
        builder.CloseElement();
        foreach (var b in _banks)
        {
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", (object)b.Id);
            builder.AddContent(8, b.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once, before parameters can change again, which is why Outstanding is copied only here.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _amount = Outstanding;
        var accounts = await Accounts.ListAsync(Session.HouseholdId);
        // Only cash-class accounts of these three types count as banks that money can leave or
        // land in. The first one is preselected, so the picker is empty only when the household
        // has none.
        _banks = accounts.Where(a => a.AssetClass == AssetClass.Cash &&
                                     a.Type is AccountType.Savings or AccountType.Current or AccountType.Cash).ToList();
        // Preselects the first bank account, so the account stays "" only when the household has
        // no qualifying account.
        _accountId = _banks.FirstOrDefault()?.Id.ToString() ?? "";

        // A failure loading holdings is swallowed and leaves the list empty, so the rest of the
        // form still works and the sale picker simply offers no holdings.
        try
        {
            var holdings = await Equity.GetHoldingsAsync(Session.HouseholdId);
            // Only INR holdings with units left are offered, matching the "INR" currency SaveAsync
            // writes into the sale.
            _holdings = holdings.Where(h => h.Quantity > 0 && h.Currency == "INR").ToList();
        }
        catch { _holdings = Array.Empty<HoldingView>(); }
    }

    /// <summary>The same holding seen across two tax wrappers gets one selectable row each.</summary>
    static string Key(HoldingView h) => $"{h.AccountId:N}|{h.Symbol}";

    async Task SaveAsync()
    {
        // Set before any await so the render that happens during the save shows the disabled
        // buttons and the "Recording…" label.
        _busy = true; _error = null;
        try
        {
            // An empty or unparseable account id becomes null, which the checks below treat as no
            // account picked.
            var bankId = Guid.TryParse(_accountId, out var bid) ? bid : (Guid?)null;

            // A sale brings its own dealing; proceeds are a credit into a bank account.
            SaleInput? sale = null;
            if (_source == FundingSource.InvestmentSale)
            {
                // Validation throws InvalidOperationException with the message the user should
                // see; the catch below turns it into _error.
                var holding = _holdings.FirstOrDefault(x => Key(x) == _holdingKey)
                              ?? throw new InvalidOperationException("Pick the holding that was sold.");
                if (_units <= 0 || _price <= 0) throw new InvalidOperationException("Enter the units sold and the price.");
                if (bankId is null) throw new InvalidOperationException("Pick the bank account the proceeds went to.");
                // The sale takes the account and symbol of the holding, the typed units, price and
                // charges, and the picked bank account as the place the proceeds land.
                sale = new SaleInput(holding.AccountId, holding.Symbol, holding.Name, _units, _price,
                                     "INR", holding.Kind, _fees, bankId.Value);
            }
            else if (_source == FundingSource.BankAccount && bankId is null)
                throw new InvalidOperationException("Pick the bank account the money left.");

            // bankId is passed for every source; for a sale it is the proceeds account. A blank or
            // whitespace note is sent as null, otherwise it is trimmed.
            await Funding.PayAsync(Session.HouseholdId, PropertyId, new FundingInput(
                DateOnly.FromDateTime(_date), _amount, _source,
                DemandId, CostLineId, bankId, sale,
                Notes: string.IsNullOrWhiteSpace(_note) ? null : _note.Trim()));

            // Raised only after PayAsync returns without throwing; a failure leaves the form open
            // showing the error.
            await OnPaid.InvokeAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
