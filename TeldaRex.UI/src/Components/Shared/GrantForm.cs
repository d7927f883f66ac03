/*
 * Edits one grant of units and its vest rows in a single Blazor component whose markup is built by
 * hand in BuildRenderTree, and hands the result to the parent as a GrantDraft through OnSave.
 * OnInitialized copies an existing grant, if one is given, into private fields and Row objects
 * once; from then on those fields, not the parameters, hold the form's state. Rows come from the
 * loaded grant, from Generate (which keeps locked rows and rebuilds the rest from the generator
 * settings) and from AddRow, and any unlocked row can be edited or removed. On every render the
 * Scheduled sum is compared with the units granted, and Save is enabled only when Busy is false,
 * the ticker is set, the two totals match exactly and every unlocked row has units. Persistence,
 * deletion, forfeiting and the Busy and Error values belong to the parent; this form only raises
 * the callbacks and shows those values.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.StockPlans;
using TeldaRex.Contracts;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// A grant (award notice) and its vesting schedule, as one form.
///
/// Units can only enter the books on a vest date, so the form builds the
/// schedule directly - one row per vest - with a generator to fill it and a sum
/// that must say the vests add back to the grant.
///
/// A vest that has run cannot be edited. Those rows are shown, amount and all,
/// and left alone.
/// </summary>
public class GrantForm : ComponentBase
{
    /// <summary>
    /// Account choices for the select; when no grant is being edited and this holds exactly one
    /// account, that account is preselected.
    /// </summary>
    [Parameter] public IReadOnlyList<AccountSummary> Accounts { get; set; } = Array.Empty<AccountSummary>();
    /// <summary>
    /// The grant being edited, or null when a new grant is being added; it is read once in
    /// OnInitialized and also decides which action buttons appear.
    /// </summary>
    [Parameter] public GrantView? Existing { get; set; }
    /// <summary>
    /// While true, every action button is disabled and Save shows a saving label.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Shown under the form as given when not null; the form never sets it.
    /// </summary>
    [Parameter] public string? Error { get; set; }

    /// <summary>
    /// Receives the assembled draft; SaveAsync does not check CanSave again and relies on the Save
    /// button being disabled.
    /// </summary>
    [Parameter] public EventCallback<GrantDraft> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback OnDelete { get; set; }
    [Parameter] public EventCallback OnForfeit { get; set; }

    /// <summary>
    /// Bound as text, because an empty select cannot bind to <see cref="Guid"/>.
    /// Empty is "create a new stock account" - the common case for someone who
    /// has recorded no RSUs before.
    /// </summary>
    private string _account = "";

    /// <summary>
    /// Bound to the SecurityPicker's Value; CanSave requires it to be non-blank.
    /// </summary>
    private string _symbol = "";
    private string _company = "";
    private string _number = "";
    /// <summary>
    /// Read by MarketFor on each render, so changing it also changes the market the picker
    /// searches.
    /// </summary>
    private string _currency = "USD";
    private string _notes = "";
    /// <summary>
    /// Both dates default to the day the component instance is created.
    /// </summary>
    private DateOnly _grantDate = DateOnly.FromDateTime(DateTime.Today);
    private DateOnly? _accepted;
    private DateOnly _start = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The selects offer 1 to 6 years and a cliff of 0, 6 or 12 months; Generate passes the years
    /// to the generator as months (years times 12).
    /// </summary>
    private int _years = 4;
    private int _cliff = 12;
    private VestFrequency _frequency = VestFrequency.Quarterly;

    /// <summary>
    /// Kept in insertion order, not date order: Generate puts locked rows first and then generated
    /// ones, and AddRow appends, so SaveAsync sorts by date before building the draft.
    /// </summary>
    private readonly List<Row> _rows = new();

    // The picker sets company and currency from a listing. We only do that when
    // the fields still hold what the picker last set, so a company name typed in
    // by hand is not overwritten by the next pick.
    private string? _pickedName;

    /// <summary>
    /// Runs once per component instance, so a later change to Existing does not reload the fields.
    /// </summary>
    protected override void OnInitialized()
    {
        // New grant: with exactly one account it is selected; otherwise the select stays on the
        // empty value, which means a new account.
        if (Existing is null)
        {
            if (Accounts.Count == 1)
                _account = Accounts[0].Id.ToString();
            return;
        }

        var g = Existing;
        // Written as text so it matches the option values, which render the same Guids, and parses
        // back in SaveAsync.
        _account = g.AccountId.ToString();
        _symbol = g.Symbol;
        _company = g.CompanyName ?? "";
        _number = g.GrantNumber ?? "";
        _grantDate = g.GrantDate;
        _accepted = g.AcceptedDate;
        _units = g.TotalUnits;
        _currency = g.Currency;
        _notes = g.Notes ?? "";
        // The vesting start begins at the loaded grant date either way, so Generate starts there
        // unless the user picks another date.
        _start = g.Vests.Count > 0 ? g.GrantDate : _grantDate;

        // A vest with any status other than Scheduled becomes a locked row, which is shown
        // read-only and kept by Generate.
        _rows.AddRange(g.Vests.Select(v => new Row
        {
            Id = v.Id,
            Date = v.Date,
            Units = v.Units,
            Status = v.Status,
            Locked = v.Status != VestStatus.Scheduled,
        }));
    }

    /// <summary>
    /// Units granted; Balanced, CanSave, Generate and AddRow all read it, and Generate does nothing
    /// while it is zero or less.
    /// </summary>
    private decimal _units;

    /// <summary>Sum of the vest rows, which is what has to equal the grant.</summary>
    private decimal Scheduled => _rows.Sum(r => r.Units);

    /// <summary>
    /// Exact decimal equality with a positive total: 1000 granted with rows of 250, 250, 250 and
    /// 249 is not balanced, and zero granted is never balanced even with no rows.
    /// </summary>
    private bool Balanced => _units > 0m && Scheduled == _units;

    /// <summary>
    /// Locked rows are exempt from the positive-units rule because they cannot be edited; an
    /// unlocked row left at 0 keeps Save disabled.
    /// </summary>
    private bool CanSave =>
        !string.IsNullOrWhiteSpace(_symbol) && Balanced && _rows.All(r => r.Locked || r.Units > 0m);

    /// <summary>
    /// The market a ticker is listed on, from its currency.
    /// </summary>
    private static string? MarketFor(string currency) => currency.Trim().ToUpperInvariant() switch
    {
        "INR" => "IN",
        "USD" => "US",
        _ => null,
    };

    /// <summary>
    /// Company is overwritten only if it is blank or still equals the last picked name: after
    /// picking one listing and then another, the second name replaces the first, but a hand-typed
    /// name stays. Currency is always taken from the listing.
    /// </summary>
    private void Picked(SecurityListingDto listing)
    {
        if (string.IsNullOrWhiteSpace(_company) || _company == _pickedName)
            _company = listing.Name;
        // Recorded even when the company field was not changed, so a later pick compares against
        // the newest listing name.
        _pickedName = listing.Name;
        _currency = listing.Currency;
    }

    /// <summary>
    /// Until vests exist, vesting starts from the date the grant landed.
    /// </summary>
    private void GrantDateChanged()
    {
        // Once any row exists the vesting start no longer follows the grant date, so existing or
        // generated dates are not shifted by editing the grant date.
        if (_rows.Count == 0)
            _start = _grantDate;
    }

    /// <summary>
    /// Replaces the unlocked rows with a generated schedule.
    ///
    /// Locked rows have already vested and released units, so they are kept
    /// exactly - as are their units, which are then taken off the total to
    /// generate from.
    /// </summary>
    private void Generate()
    {
        // Same guard as the disabled state of the Fill button, so a click with no units granted
        // changes nothing.
        if (_units <= 0m) return;

        var locked = _rows.Where(r => r.Locked).ToList();
        // For example, 1000 granted with one vested row of 250 leaves 750 to generate.
        var remaining = _units - locked.Sum(r => r.Units);

        // Every unlocked row is discarded here, including hand edits, even when nothing is
        // generated afterwards.
        _rows.Clear();
        _rows.AddRange(locked);

        // When locked rows already cover the total, only those rows remain.
        if (remaining <= 0m) return;

        // The generator gets the remaining units, the start date, the span in months, the cliff in
        // months and the frequency; the rows built below take its dates and units as given.
        var generated = VestingSchedule.Generate(remaining, _start, _years * 12, _cliff, _frequency);

        // A locked tranche may share a date with a generated one; the generated
        // one is then left out and its units move to the next generated vest.
        var carry = 0m;
        Row? last = null;
        foreach (var t in generated)
        {
            // A date clash with any locked row drops this tranche: if locked 1 Mar holds 250 and
            // tranches of 250 fall on 1 Mar and 1 Jun, the 1 Jun row gets 500.
            if (locked.Any(l => l.Date == t.Date))
            {
                carry += t.Units;
                continue;
            }
            // Carried units from one or more skipped tranches are added to this row and the carry
            // is cleared.
            last = new Row { Date = t.Date, Units = t.Units + carry };
            carry = 0m;
            _rows.Add(last);
        }
        // Carry left over means the final tranches all clashed with locked dates.
        if (carry > 0m)
        {
            // Those units go onto the last generated row so the schedule still adds up to the
            // remaining amount.
            if (last is not null)
                last.Units += carry;
            else
                _rows.Add(new Row { Date = _rows.Max(r => r.Date).AddMonths((int)_frequency), Units = carry });
        }
    }

    private void AddRow()
    {
        // The newest row date, or the vesting start when there are no rows.
        var next = _rows.Count > 0 ? _rows.Max(r => r.Date) : _start;
        _rows.Add(new Row
        {
            Date = _rows.Count > 0 ? next.AddMonths((int)_frequency) : next.AddMonths(12),
            Units = Math.Max(0m, _units - Scheduled),
        });
    }

    private async Task SaveAsync()
    {
        var draft = new GrantDraft(
            Id: Existing?.Id,
            AccountId: Guid.TryParse(_account, out var id) ? id : null,
            NewAccountName: null,
            Symbol: _symbol,
            CompanyName: _company,
            GrantNumber: _number,
            GrantDate: _grantDate,
            AcceptedDate: _accepted,
            TotalUnits: _units,
            Currency: _currency,
            Notes: _notes,
            Vests: _rows
                .OrderBy(r => r.Date)
                .Select(r => new VestDraft(r.Id, r.Date, r.Units))
                .ToList());
        await OnSave.InvokeAsync(draft);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Date inputs read and write ISO dates, so every date binding uses this format with the
        // invariant culture whatever the user's culture.
        const string dateFormat = "yyyy-MM-dd";
        var inv = CultureInfo.InvariantCulture;

        // Sequence numbers are fixed constants, and the same number is reused for every element
        // produced by a loop, so renders can be diffed against each other.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card gf");

        // The grant itself.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "gf__grid");

        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "field gf__field gf__field--wide");
        builder.AddMarkupContent(6, "<span>Shares land in</span> ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "gf__account");
        // This pairing of a formatted value, a binder and SetUpdatesAttributeName repeats for each
        // field; it lets the rendered value follow the field and the field follow the user's
        // input.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_account));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, v => _account = v, _account));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(11, "option");
        // The empty value is the new account choice; it maps to the empty _account string, which
        // SaveAsync turns into a null AccountId.
        builder.AddAttribute(12, "value", "");
        builder.AddContent(13, "A new RSU account");
        builder.CloseElement();
        foreach (var account in Accounts)
        {
            builder.OpenElement(14, "option");
            // Each value is the account Guid rendered as text, the same form that Guid.TryParse
            // reads at save time.
            builder.AddAttribute(15, "value", account.Id);
            builder.AddContent(16, account.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "field gf__field");
        builder.AddMarkupContent(20, "<span>Ticker</span> ");
        builder.OpenComponent<SecurityPicker>(21);
        builder.AddComponentParameter(22, "InputClass", "gf__symbol");
        builder.AddComponentParameter(23, "Placeholder", "Ticker or company");
        // The market comes from the current currency, so a pick that changes the currency also
        // changes what the next search targets.
        builder.AddComponentParameter(24, "Market", MarketFor(_currency));
        // A pick runs Picked, while typing in the picker updates only the symbol through
        // ValueChanged.
        builder.AddComponentParameter(25, "OnPicked", EventCallback.Factory.Create<SecurityListingDto>(this, Picked));
        builder.AddComponentParameter(26, "Value", _symbol);
        builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _symbol = v));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(28, " ");

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "field gf__field");
        builder.AddMarkupContent(31, "<span>Company</span>");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "gf__company");
        builder.AddAttribute(34, "placeholder", "e.g. Microsoft");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_company));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, v => _company = v, _company));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, " ");

        builder.OpenElement(38, "label");
        builder.AddAttribute(39, "class", "field gf__field");
        builder.AddMarkupContent(40, "<span>Grant number</span>");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "class", "gf__number");
        builder.AddAttribute(43, "placeholder", "optional");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_number));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, v => _number = v, _number));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");

        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "class", "field gf__field");
        builder.AddMarkupContent(49, "<span>Granted on</span>");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "class", "gf__date");
        builder.AddAttribute(52, "type", "date");
        builder.AddAttribute(53, "value", BindConverter.FormatValue(_grantDate, dateFormat, inv));
        // A new grant date also moves the vesting start while the schedule is still empty.
        builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, v =>
        {
            _grantDate = v;
            GrantDateChanged();
        }, _grantDate, dateFormat, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, " ");

        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "field gf__field");
        builder.AddMarkupContent(58, "<span>Accepted on</span>");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "class", "gf__accepted");
        builder.AddAttribute(61, "type", "date");
        builder.AddAttribute(62, "value", BindConverter.FormatValue(_accepted, dateFormat, inv));
        builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, v => _accepted = v, _accepted, dateFormat, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, " ");

        builder.OpenElement(65, "label");
        builder.AddAttribute(66, "class", "field gf__field");
        builder.AddMarkupContent(67, "<span>Units granted</span>");
        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "class", "num gf__units");
        builder.AddAttribute(70, "type", "number");
        builder.AddAttribute(71, "step", "1");
        builder.AddAttribute(72, "min", "0");
        // The invariant culture keeps the decimal point that number inputs expect.
        builder.AddAttribute(73, "value", BindConverter.FormatValue(_units, inv));
        // Bound on input rather than change, so the scheduled total and the disabled states update
        // while the user types.
        builder.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder(this, v => _units = v, _units, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, " ");

        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "class", "field gf__field");
        builder.AddMarkupContent(78, "<span>Priced in</span>");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "class", "gf__ccy");
        builder.AddAttribute(81, "maxlength", "3");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(_currency));
        builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, v => _currency = v, _currency));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, " ");

        // The vesting schedule: a generator, then the rows.
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "gf__plan");
        builder.AddMarkupContent(87, "<span class=\"section-label\">Vesting schedule</span> ");
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "gf__gen");

        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "field gf__field");
        builder.AddMarkupContent(92, "<span>Vesting starts</span>");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "class", "gf__start");
        builder.AddAttribute(95, "type", "date");
        builder.AddAttribute(96, "value", BindConverter.FormatValue(_start, dateFormat, inv));
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, v => _start = v, _start, dateFormat, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");

        builder.OpenElement(99, "label");
        builder.AddAttribute(100, "class", "field gf__field");
        builder.AddMarkupContent(101, "<span>Over</span> ");
        builder.OpenElement(102, "select");
        builder.AddAttribute(103, "class", "gf__years");
        builder.AddAttribute(104, "value", BindConverter.FormatValue(_years));
        builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, v => _years = v, _years));
        builder.SetUpdatesAttributeName("value");
        // The option values 1 to 6 become the only years the select can hand to Generate.
        for (var years = 1; years <= 6; years++)
        {
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value", years);
            builder.AddContent(108, years);
            builder.AddContent(109, " year");
            builder.AddContent(110, years == 1 ? "" : "s");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, " ");

        builder.OpenElement(112, "label");
        builder.AddAttribute(113, "class", "field gf__field");
        builder.AddMarkupContent(114, "<span>Cliff</span> ");
        builder.OpenElement(115, "select");
        builder.AddAttribute(116, "class", "gf__cliff");
        builder.AddAttribute(117, "value", BindConverter.FormatValue(_cliff));
        builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, v => _cliff = v, _cliff));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(119, "option");
        builder.AddAttribute(120, "value", "0");
        builder.AddContent(121, "None");
        builder.CloseElement();
        builder.OpenElement(122, "option");
        builder.AddAttribute(123, "value", "6");
        builder.AddContent(124, "6 months");
        builder.CloseElement();
        builder.OpenElement(125, "option");
        builder.AddAttribute(126, "value", "12");
        builder.AddContent(127, "1 year");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, " ");

        builder.OpenElement(129, "label");
        builder.AddAttribute(130, "class", "field gf__field");
        builder.AddMarkupContent(131, "<span>Then every</span> ");
        builder.OpenElement(132, "select");
        builder.AddAttribute(133, "class", "gf__freq");
        builder.AddAttribute(134, "value", BindConverter.FormatValue(_frequency));
        builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, v => _frequency = v, _frequency));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(136, "option");
        // Option values are enum members; the binder converts the chosen value back into a
        // VestFrequency.
        builder.AddAttribute(137, "value", VestFrequency.Monthly);
        builder.AddContent(138, "Month");
        builder.CloseElement();
        builder.AddMarkupContent(139, " ");
        builder.OpenElement(140, "option");
        builder.AddAttribute(141, "value", VestFrequency.Quarterly);
        builder.AddContent(142, "Quarter");
        builder.CloseElement();
        builder.AddMarkupContent(143, " ");
        builder.OpenElement(144, "option");
        builder.AddAttribute(145, "value", VestFrequency.HalfYearly);
        builder.AddContent(146, "Six months");
        builder.CloseElement();
        builder.AddMarkupContent(147, " ");
        builder.OpenElement(148, "option");
        builder.AddAttribute(149, "value", VestFrequency.Yearly);
        builder.AddContent(150, "Year");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(151, " ");

        builder.OpenElement(152, "button");
        builder.AddAttribute(153, "class", "btn gf__generate");
        builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Generate));
        // Disabled while no units are granted, matching the early return in Generate.
        builder.AddAttribute(155, "disabled", _units <= 0m);
        builder.AddContent(156, "Fill the schedule");
        builder.CloseElement();
        builder.CloseElement();

        // The row list is rendered only when there is at least one row.
        if (_rows.Count > 0)
        {
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "gf__rows");
            foreach (var r in _rows)
            {
                builder.OpenElement(159, "div");
                // Locked rows get an extra class and are shown as text, with no inputs and no
                // remove button.
                builder.AddAttribute(160, "class", "gf__row " + (r.Locked ? "gf__row--locked" : ""));
                if (r.Locked)
                {
                    builder.OpenElement(161, "span");
                    builder.AddAttribute(162, "class", "gf__locked-date");
                    // Formatted with the current culture, unlike the ISO dates used by the inputs.
                    builder.AddContent(163, r.Date.ToString("d MMM yyyy"));
                    builder.CloseElement();
                    builder.AddMarkupContent(164, " ");
                    builder.OpenElement(165, "span");
                    builder.AddAttribute(166, "class", "num gf__locked-units");
                    builder.AddContent(167, r.Units.ToString("0.####"));
                    builder.CloseElement();
                    builder.AddMarkupContent(168, " ");
                    builder.OpenElement(169, "span");
                    builder.AddAttribute(170, "class", "gf__state");
                    // Any locked status other than Vested is shown as Forfeited.
                    builder.AddContent(171, r.Status == VestStatus.Vested ? "Vested" : "Forfeited");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(172, "input");
                    builder.AddAttribute(173, "class", "gf__vdate");
                    builder.AddAttribute(174, "type", "date");
                    builder.AddAttribute(175, "aria-label", "Vest date");
                    builder.AddAttribute(176, "value", BindConverter.FormatValue(r.Date, dateFormat, inv));
                    // The closure captures this Row object, so the binder writes straight into it
                    // and the change appears in _rows.
                    builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, v => r.Date = v, r.Date, dateFormat, inv));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(178, " ");
                    builder.OpenElement(179, "input");
                    builder.AddAttribute(180, "class", "num gf__vunits");
                    builder.AddAttribute(181, "type", "number");
                    builder.AddAttribute(182, "step", "1");
                    builder.AddAttribute(183, "min", "0");
                    builder.AddAttribute(184, "aria-label", "Units");
                    builder.AddAttribute(185, "value", BindConverter.FormatValue(r.Units, inv));
                    // Updates on input, so the total and Save state follow each keystroke.
                    builder.AddAttribute(186, "oninput", EventCallback.Factory.CreateBinder(this, v => r.Units = v, r.Units, inv));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(187, " ");
                    builder.OpenElement(188, "button");
                    builder.AddAttribute(189, "class", "gf__remove");
                    builder.AddAttribute(190, "title", "Remove this vest");
                    builder.AddAttribute(191, "aria-label", "Remove this vest");
                    // Removes this exact row object; no other rows are renumbered or changed.
                    builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rows.Remove(r); }));
                    builder.OpenComponent<Icon>(193);
                    builder.AddComponentParameter(194, "Name", "x");
                    builder.AddComponentParameter(195, "Size", 13d);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "gf__sum");
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "class", "btn gf__addvest");
        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        builder.AddContent(201, "Add a vest");
        builder.CloseElement();
        builder.AddMarkupContent(202, " ");
        builder.OpenElement(203, "span");
        // The total is marked as off whenever it is not Balanced, including when no units are
        // granted.
        builder.AddAttribute(204, "class", "gf__total " + (Balanced ? "" : "gf__total--off"));
        // Shown with up to four decimals and no trailing zeros, as the locked units are.
        builder.AddContent(205, Scheduled.ToString("0.####"));
        builder.AddContent(206, " of ");
        builder.AddContent(207, _units.ToString("0.####"));
        builder.AddContent(208, " units scheduled");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(209, " ");

        builder.OpenElement(210, "label");
        builder.AddAttribute(211, "class", "field gf__field gf__field--wide");
        builder.AddMarkupContent(212, "<span>Notes</span>");
        builder.OpenElement(213, "textarea");
        builder.AddAttribute(214, "rows", "2");
        builder.AddAttribute(215, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(216, "onchange", EventCallback.Factory.CreateBinder(this, v => _notes = v, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (Error is not null)
        {
            builder.OpenElement(217, "p");
            builder.AddAttribute(218, "class", "set-note gf__error");
            builder.AddContent(219, Error);
            builder.CloseElement();
        }

        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "gf__actions");
        // Delete and forfeit exist only for a grant that is already saved.
        if (Existing is not null)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "class", "btn gf__delete");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
            builder.AddAttribute(225, "disabled", Busy);
            builder.AddContent(226, "Delete grant");
            builder.CloseElement();

            // Forfeit is offered only for an active grant that still has unvested units.
            if (Existing.Status == GrantStatus.Active && Existing.UnvestedUnits > 0m)
            {
                builder.OpenElement(227, "button");
                builder.AddAttribute(228, "class", "btn gf__forfeit");
                builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnForfeit));
                builder.AddAttribute(230, "disabled", Busy);
                builder.AddAttribute(231, "title", "Left the company: the unvested units are forfeited");
                builder.AddContent(232, "Forfeit unvested");
                builder.CloseElement();
            }
        }
        builder.AddMarkupContent(233, "<span class=\"page-head__spacer\"></span> ");
        builder.OpenElement(234, "button");
        builder.AddAttribute(235, "class", "btn gf__cancel");
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(237, "disabled", Busy);
        builder.AddContent(238, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(239, " ");
        builder.OpenElement(240, "button");
        builder.AddAttribute(241, "class", "btn btn--accent gf__save");
        builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // The one place CanSave is enforced; SaveAsync itself builds and sends the draft
        // unconditionally.
        builder.AddAttribute(243, "disabled", Busy || !CanSave);
        // Busy takes priority over the label that depends on whether a grant is being added or
        // edited.
        builder.AddContent(244, Busy ? "Saving…" : Existing is null ? "Add grant" : "Save changes");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(245, " ");
        // The style block is written as raw markup after the form on every render.
        builder.AddMarkupContent(246, Styles);
    }

    /// <summary>
    /// Every rule is scoped by the gf and gf__ class prefixes used in BuildRenderTree; below 760px
    /// the grids fall back to two columns.
    /// </summary>
    private const string Styles = @"<style>
    .gf { display:flex; flex-direction:column; gap:14px; }
    .gf__grid { display:grid; grid-template-columns:repeat(4, minmax(0, 1fr)); gap:0 12px; }
    .gf__field { margin-bottom:6px; }
    .gf__field > span { font-size:var(--step-xs); color:var(--text-muted); }
    .gf__field--wide { grid-column:span 2; }
    .gf__plan { display:flex; flex-direction:column; gap:8px; padding:12px 14px; border:1px solid var(--border); border-radius:14px; background:var(--surface-2); }
    .gf__gen { display:grid; grid-template-columns:1.2fr 1fr 1fr 1fr auto; gap:0 10px; align-items:end; }
    .gf__gen .gf__generate { margin-bottom:6px; }
    .gf__rows { display:grid; grid-template-columns:repeat(auto-fill, minmax(240px, 1fr)); gap:6px 14px; max-height:240px; overflow-y:auto; overflow-x:hidden; }
    .gf__row { display:grid; grid-template-columns:1.4fr 1fr 28px; gap:6px; align-items:center; }
    .gf__row input { width:100%; min-width:0; }
    .gf__row--locked { padding:6px 8px; border-radius:10px; background:var(--surface); color:var(--text-muted); font-size:var(--step-xs); }
    .gf__state { font-size:var(--step-2xs); text-transform:uppercase; letter-spacing:0.04em; color:var(--brand-500); }
    .gf__remove { display:grid; place-items:center; width:28px; height:28px; border:none; border-radius:8px; background:transparent; color:var(--text-muted); cursor:pointer; }
    .gf__remove:hover { background:var(--surface); color:var(--loss); }
    .gf__sum { display:flex; align-items:center; gap:12px; flex-wrap:wrap; }
    .gf__total { font-family:var(--font-mono); font-size:var(--step-xs); color:var(--brand-500); }
    .gf__total--off { color:var(--loss); }
    .gf__actions { display:flex; gap:8px; align-items:center; flex-wrap:wrap; }
    .gf__error { color:var(--loss); }
    @media (max-width:760px) {
        .gf__grid { grid-template-columns:1fr 1fr; }
        .gf__gen { grid-template-columns:1fr 1fr; }
        .gf__gen .gf__generate { grid-column:1 / -1; }
    }
</style>";

    /// <summary>
    /// One vest in the form's working list; Id is null until the vest has been saved, and Locked
    /// and Status are fixed when the row is created.
    /// </summary>
    private sealed class Row
    {
        public Guid? Id { get; init; }
        /// <summary>
        /// Date and Units are the only mutable parts, written by the row inputs and, for Units, by
        /// Generate when it adds carried units.
        /// </summary>
        public DateOnly Date { get; set; }
        public decimal Units { get; set; }
        public bool Locked { get; init; }
        /// <summary>
        /// New rows from Generate and AddRow keep this default and stay unlocked.
        /// </summary>
        public VestStatus Status { get; init; } = VestStatus.Scheduled;
    }
}
