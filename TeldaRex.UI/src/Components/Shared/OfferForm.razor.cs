/*
 * Collects the fields of one loan offer and shows a live estimate of its cost, for both adding a
 * new offer and editing an existing one. On start it loads the lender names and the household's
 * properties, copies any existing offer into its private fields, and runs a first preview. Edits
 * to amount, rate, tenure, repayment, fees, premium, property or lender wait 250 ms through a
 * shared debounce token and then ask the offer service for a fresh preview. Save and cancel are
 * passed to the parent through callbacks, and the parent drives the busy state.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Loans;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Adding or editing a loan offer: the lender and the package, with a live
/// read-out of what it would cost.
/// </summary>
public class OfferForm : ComponentBase
{
    /// <summary>
    /// A single style block, written into the markup as the last child of the render tree, so the
    /// form's grid, preview and button-row layout travel with the component.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .of__grid { display:grid; grid-template-columns:repeat(auto-fill, minmax(190px, 1fr)); gap:10px 14px; margin-top:10px; }\r\n" +
        "    .of__field--wide { grid-column:1 / -1; }\r\n" +
        "    .of__preview { display:flex; flex-wrap:wrap; align-items:flex-end; gap:8px 28px; margin-top:16px; padding:14px 16px; border-radius:var(--radius);\r\n" +
        "        background:linear-gradient(120deg, color-mix(in srgb, var(--primary) 10%, transparent), transparent 70%), var(--surface-2); }\r\n" +
        "    .of__stat { display:flex; flex-direction:column; gap:2px; }\r\n" +
        "    .of__stat span { font-size:var(--step-xs); color:var(--text-muted); text-transform:uppercase; letter-spacing:.06em; }\r\n" +
        "    .of__stat b { font-family:var(--font-display); font-weight:200; font-size:1.6rem; color:var(--text-strong); }\r\n" +
        "    .of__stat--rate b { color:var(--primary); }\r\n" +
        "    .of__basis { flex-basis:100%; margin:0; font-size:var(--step-xs); color:var(--text-tertiary); }\r\n" +
        "    .of__actions { display:flex; justify-content:flex-end; gap:8px; margin-top:14px; }\r\n" +
        "</style>";

    /// <summary>
    /// Lender suggestions for the datalist; only the names are rendered, so the ids go unused here.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name)> _lenders = [];
    /// <summary>
    /// Properties of the current household as of today, used for the "For" select and for the
    /// default property of a new offer.
    /// </summary>
    private IReadOnlyList<PropertySummary> _properties = [];

    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IPropertyService Properties { get; set; } = default!;
    [Inject] private ILoanOfferService Offers { get; set; } = default!;
    [Inject] private ILoanService Loans { get; set; } = default!;

    /// <summary>
    /// When set, the form starts from this offer and its headings and save button read as editing;
    /// it is copied once in OnInitializedAsync, so later changes to the parameter do not refill the
    /// fields.
    /// </summary>
    [Parameter] public OfferInput? Existing { get; set; }
    /// <summary>
    /// Preferred property for a new offer; an Existing offer's own PropertyId overrides it, even
    /// when that is null.
    /// </summary>
    [Parameter] public Guid? PropertyId { get; set; }
    /// <summary>
    /// Set by the parent while a save is running; it disables both buttons and changes the save
    /// label, but this component never sets it.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Receives the offer built by Input(); an exception thrown by the handler is shown as the
    /// form's error instead of being rethrown.
    /// </summary>
    [Parameter] public EventCallback<OfferInput> OnSave { get; set; }
    /// <summary>
    /// Wired straight to the cancel button without any local handling.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    // Filled so "new offer" starts from a sensible shape, not blanks-and-errors.
    private string _lender = "";
    /// <summary>
    /// An empty name is allowed, because Input() then builds one from the lender and the rate.
    /// </summary>
    private string _name = "";
    private decimal _amount;
    /// <summary>
    /// Defaults of 8.5% over 240 months (20 years) mean a new offer needs only an amount before a
    /// preview can run.
    /// </summary>
    private decimal _rate = 8.5m;
    private int _tenure = 240;
    /// <summary>
    /// These two start at their enum's default value until the user picks one or an Existing offer
    /// fills them.
    /// </summary>
    private RateType _rateType;
    private RepaymentPolicy _repayment;
    private string _benchmark = "";
    private decimal? _spread;
    private decimal _fee;
    private decimal _otherFees;
    private decimal _premium;
    /// <summary>
    /// One of "upfront", "financed" or "recurring"; Input() splits it into two flags, and "upfront"
    /// is the state where both flags are false.
    /// </summary>
    private string _premiumMode = "upfront";
    private decimal? _prepay;
    private decimal? _foreclose;
    /// <summary>
    /// The property as a Guid string, or not a Guid for "No property", which Input() turns into a
    /// null PropertyId.
    /// </summary>
    private string _property = "";
    private string _notes = "";

    /// <summary>
    /// Last preview that succeeded; null when the amount or tenure is not positive or when the last
    /// request failed.
    /// </summary>
    private OfferView? _preview;
    /// <summary>
    /// Message from the last failed save, cleared at the start of each new save attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Message from the last failed preview; it replaces the hint text under the fields until a
    /// later preview succeeds or is skipped.
    /// </summary>
    private string? _previewError;
    /// <summary>
    /// Shared between calls to Touch so that each edit can cancel the delay started by the edit
    /// before it.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// Builds the markup by hand; the sequence numbers are fixed literals that Blazor's diffing
    /// relies on, so new elements need new, unused numbers, and the numbers inside the loops repeat
    /// once per item by design.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card of");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "of__head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "section-label");
        // Only whether Existing is null is checked, so the heading does not change however the
        // fields are edited.
        builder.AddContent(6, Existing is null ? "New offer" : "Edit offer");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "of__grid");

        // Lender, with the known ones offered as suggestions.
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "field of__field of__field--lender");
        builder.AddMarkupContent(11, "<span>Lender</span>");
        builder.OpenElement(12, "input");
        // Links the input to the datalist below, so the browser offers the known lender names
        // while still allowing free text.
        builder.AddAttribute(13, "list", "of-lenders");
        builder.AddAttribute(14, "placeholder", "e.g. SBI");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_lender));
        // The lender binds on every keystroke rather than on change, so the debounce in Touch
        // keeps typing from starting a preview per key.
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this,
            async value => { _lender = value!; await Touch(); }, _lender));
        // Tells the renderer that this event writes the "value" attribute, so the two-way binding
        // can keep the input in step with the field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(17, "datalist");
        builder.AddAttribute(18, "id", "of-lenders");
        foreach (var (_, name) in _lenders)
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "field of__field of__field--name");
        builder.AddMarkupContent(23, "<span>Call it</span>");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "placeholder", "e.g. SBI MaxGain");
        builder.AddAttribute(26, "value", BindConverter.FormatValue(_name));
        // The name, rate type, benchmark, spread, both charge percentages and notes only update
        // their field; a changed value reaches the preview on the next edit that calls Touch.
        builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this,
            value => { _name = value!; }, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "field of__field of__field--amount");
        builder.AddMarkupContent(30, "<span>Amount (₹)</span>");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "num");
        builder.AddAttribute(33, "type", "number");
        builder.AddAttribute(34, "step", "1");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_amount, CultureInfo.InvariantCulture));
        // Numbers are parsed and formatted with the invariant culture, so a decimal point is read
        // the same way whatever the user's locale.
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _amount = value; await Touch(); }, _amount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "field of__field of__field--rate");
        builder.AddMarkupContent(39, "<span>Rate (% a year)</span>");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "num");
        builder.AddAttribute(42, "type", "number");
        builder.AddAttribute(43, "step", "0.01");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_rate, CultureInfo.InvariantCulture));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _rate = value; await Touch(); }, _rate, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "field of__field of__field--tenure");
        builder.AddMarkupContent(48, "<span>Tenure (months)</span>");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "num");
        builder.AddAttribute(51, "type", "number");
        builder.AddAttribute(52, "step", "1");
        builder.AddAttribute(53, "value", BindConverter.FormatValue(_tenure, CultureInfo.InvariantCulture));
        builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _tenure = value; await Touch(); }, _tenure, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "label");
        builder.AddAttribute(56, "class", "field of__field");
        builder.AddMarkupContent(57, "<span>Rate type</span>");
        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "value", BindConverter.FormatValue(_rateType));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _rateType = value; }, _rateType));
        builder.SetUpdatesAttributeName("value");
        foreach (var type in Enum.GetValues<RateType>())
        {
            builder.OpenElement(61, "option");
            // The option value is the enum member itself, and the visible text comes from
            // Display.RateTypeLabel.
            builder.AddAttribute(62, "value", type);
            builder.AddContent(63, Display.RateTypeLabel(type));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(64, "label");
        builder.AddAttribute(65, "class", "field of__field");
        builder.AddMarkupContent(66, "<span>Benchmark</span>");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "placeholder", "e.g. RLLR, EBLR, MCLR");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(_benchmark));
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _benchmark = value!; }, _benchmark));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(71, "label");
        builder.AddAttribute(72, "class", "field of__field");
        builder.AddMarkupContent(73, "<span>Spread over it (%)</span>");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "class", "num");
        builder.AddAttribute(76, "type", "number");
        builder.AddAttribute(77, "step", "0.01");
        builder.AddAttribute(78, "value", BindConverter.FormatValue(_spread, CultureInfo.InvariantCulture));
        // A cleared box binds to null rather than zero, which is why the spread and both charge
        // percentages are nullable.
        builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _spread = value; }, _spread, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "field of__field");
        builder.AddMarkupContent(82, "<span>While it is being released</span>");
        builder.OpenElement(83, "select");
        builder.AddAttribute(84, "value", BindConverter.FormatValue(_repayment));
        builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _repayment = value; await Touch(); }, _repayment));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(86, "option");
        builder.AddAttribute(87, "value", RepaymentPolicy.PreEmiThenEmi);
        builder.AddContent(88, "Pre-EMI, then EMI");
        builder.CloseElement();
        builder.OpenElement(89, "option");
        builder.AddAttribute(90, "value", RepaymentPolicy.TrancheEmi);
        builder.AddContent(91, "EMI on each tranche");
        builder.CloseElement();
        builder.OpenElement(92, "option");
        builder.AddAttribute(93, "value", RepaymentPolicy.FullEmi);
        builder.AddContent(94, "Full EMI from the start");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(95, "label");
        builder.AddAttribute(96, "class", "field of__field of__field--fee");
        builder.AddMarkupContent(97, "<span>Processing fee (₹)</span>");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "class", "num");
        builder.AddAttribute(100, "type", "number");
        builder.AddAttribute(101, "step", "1");
        builder.AddAttribute(102, "value", BindConverter.FormatValue(_fee, CultureInfo.InvariantCulture));
        builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _fee = value; await Touch(); }, _fee, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(104, "label");
        builder.AddAttribute(105, "class", "field of__field");
        builder.AddMarkupContent(106, "<span>Legal, technical, other (₹)</span>");
        builder.OpenElement(107, "input");
        builder.AddAttribute(108, "class", "num");
        builder.AddAttribute(109, "type", "number");
        builder.AddAttribute(110, "step", "1");
        builder.AddAttribute(111, "value", BindConverter.FormatValue(_otherFees, CultureInfo.InvariantCulture));
        builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _otherFees = value; await Touch(); }, _otherFees, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(113, "label");
        builder.AddAttribute(114, "class", "field of__field of__field--premium");
        builder.AddMarkupContent(115, "<span>Loan insurance premium (₹)</span>");
        builder.OpenElement(116, "input");
        builder.AddAttribute(117, "class", "num");
        builder.AddAttribute(118, "type", "number");
        builder.AddAttribute(119, "step", "1");
        builder.AddAttribute(120, "value", BindConverter.FormatValue(_premium, CultureInfo.InvariantCulture));
        builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _premium = value; await Touch(); }, _premium, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(122, "label");
        builder.AddAttribute(123, "class", "field of__field");
        builder.AddMarkupContent(124, "<span>Premium is</span>");
        builder.OpenElement(125, "select");
        builder.AddAttribute(126, "value", BindConverter.FormatValue(_premiumMode));
        // Changing how the premium is paid reruns the preview, because it changes the financed and
        // recurring flags that Input() sends.
        builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _premiumMode = value!; await Touch(); }, _premiumMode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(128, "option");
        builder.AddAttribute(129, "value", "upfront");
        builder.AddContent(130, "Paid once, upfront");
        builder.CloseElement();
        builder.OpenElement(131, "option");
        builder.AddAttribute(132, "value", "financed");
        builder.AddContent(133, "Paid once, added to the loan");
        builder.CloseElement();
        builder.OpenElement(134, "option");
        builder.AddAttribute(135, "value", "recurring");
        builder.AddContent(136, "Paid every year");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(137, "label");
        builder.AddAttribute(138, "class", "field of__field");
        builder.AddMarkupContent(139, "<span>Part-prepayment charge (%)</span>");
        builder.OpenElement(140, "input");
        builder.AddAttribute(141, "class", "num");
        builder.AddAttribute(142, "type", "number");
        builder.AddAttribute(143, "step", "0.01");
        builder.AddAttribute(144, "value", BindConverter.FormatValue(_prepay, CultureInfo.InvariantCulture));
        builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _prepay = value; }, _prepay, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(146, "label");
        builder.AddAttribute(147, "class", "field of__field");
        builder.AddMarkupContent(148, "<span>Foreclosure charge (%)</span>");
        builder.OpenElement(149, "input");
        builder.AddAttribute(150, "class", "num");
        builder.AddAttribute(151, "type", "number");
        builder.AddAttribute(152, "step", "0.01");
        builder.AddAttribute(153, "value", BindConverter.FormatValue(_foreclose, CultureInfo.InvariantCulture));
        builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _foreclose = value; }, _foreclose, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(155, "label");
        builder.AddAttribute(156, "class", "field of__field of__field--property");
        builder.AddMarkupContent(157, "<span>For</span>");
        builder.OpenElement(158, "select");
        builder.AddAttribute(159, "value", BindConverter.FormatValue(_property));
        builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this,
            async value => { _property = value!; await Touch(); }, _property));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(161, "option");
        // An attribute with no value, so choosing "No property" gives a string that Guid.TryParse
        // rejects in Input().
        builder.AddAttribute(162, "value");
        builder.AddContent(163, "No property");
        builder.CloseElement();
        foreach (var property in _properties)
        {
            builder.OpenElement(164, "option");
            builder.AddAttribute(165, "value", property.Id);
            builder.AddContent(166, property.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(167, "label");
        builder.AddAttribute(168, "class", "field of__field of__field--wide");
        builder.AddMarkupContent(169, "<span>Notes</span>");
        builder.OpenElement(170, "textarea");
        builder.AddAttribute(171, "rows", "2");
        builder.AddAttribute(172, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { _notes = value!; }, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // What the offer would cost, as far as the preview got.
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "of__preview");
        // A polite live region, so screen readers announce the new figures after each preview
        // without cutting into what they are reading.
        builder.AddAttribute(176, "aria-live", "polite");
        // Shows the stats only after a successful preview; otherwise it shows the last preview
        // error or the hint text.
        if (_preview is { } view)
        {
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "of__stat");
            builder.AddMarkupContent(179, "<span>EMI</span>");
            builder.OpenElement(180, "b");
            builder.AddAttribute(181, "class", "num");
            builder.AddContent(182, Money.Inr0(view.Preview.Emi));
            builder.CloseElement();
            builder.CloseElement();

            // The pre-EMI stat appears only when the preview has pre-EMI entries, and the number
            // of entries is shown as the number of months.
            if (view.Preview.PreEmi.Count > 0)
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "of__stat");
                builder.OpenElement(185, "span");
                builder.AddContent(186, "Pre-EMI, ");
                builder.AddContent(187, view.Preview.PreEmi.Count);
                builder.AddContent(188, " months");
                builder.CloseElement();
                builder.OpenElement(189, "b");
                builder.AddAttribute(190, "class", "num");
                builder.AddContent(191, Money.Compact(view.Preview.PreEmiTotal));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "of__stat");
            builder.AddMarkupContent(194, "<span>Costs beyond the loan</span>");
            builder.OpenElement(195, "b");
            builder.AddAttribute(196, "class", "num");
            builder.AddContent(197, Money.Compact(view.Preview.TotalCost));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "of__stat of__stat--rate");
            builder.AddMarkupContent(200, "<span>Effective rate</span>");
            builder.OpenElement(201, "b");
            builder.AddAttribute(202, "class", "num");
            // A missing effective rate is shown as a dash; otherwise it gets two decimals, so
            // 9.137 is shown as "9.14%".
            builder.AddContent(203, view.Preview.EffectiveAnnualPercent is { } effective ? $"{effective:0.00}%" : "—");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(204, "p");
            builder.AddAttribute(205, "class", "of__basis");
            builder.AddContent(206, view.ReleaseBasis);
            builder.AddContent(207, ".");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(208, "p");
            builder.AddAttribute(209, "class", "of__basis");
            // The hint stands in when the preview was skipped because the amount or tenure was not
            // positive, since PreviewAsync clears _previewError in that case.
            builder.AddContent(210, _previewError ?? "Fill in the amount, rate and tenure to see the EMI and what the offer really costs.");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(211, "p");
            builder.AddAttribute(212, "class", "set-note of__error");
            builder.AddContent(213, _error);
            builder.CloseElement();
        }

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "of__actions");
        builder.OpenElement(216, "button");
        builder.AddAttribute(217, "class", "btn of__cancel");
        // The parent's cancel callback is wrapped so the button can invoke it with its click
        // arguments.
        builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(219, "disabled", Busy);
        builder.AddContent(220, "Cancel");
        builder.CloseElement();
        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "class", "btn btn--accent of__save");
        builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Save stays disabled unless the amount and tenure are positive and the lender or the name
        // has some text; for example, a lender of "" and a name of " " join to " ", which is
        // whitespace, so the button stays disabled.
        builder.AddAttribute(224, "disabled",
            Busy || _amount <= 0 || _tenure <= 0 || string.IsNullOrWhiteSpace(_lender + _name));
        builder.AddContent(225, Busy ? "Saving…" : Existing is null ? "Add offer" : "Save offer");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Markup content is written as raw HTML, so the style block takes effect as real CSS
        // rather than text.
        builder.AddMarkupContent(226, Styles);
    }

    /// <summary>
    /// The order of steps matters: both lists load first, then the default property, then the
    /// Existing offer overwrites every field, and the first preview runs last so it sees the final
    /// values.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _lenders = await Loans.ListLendersAsync();
        _properties = await Properties.ListAsync(Session.HouseholdId, DateOnly.FromDateTime(DateTime.Today));

        // The PropertyId parameter wins; without it the first listed property is chosen, and with
        // no properties at all the field is left empty, which means "No property".
        _property = (PropertyId ?? _properties.FirstOrDefault()?.Id)?.ToString() ?? "";

        if (Existing is { } e)
        {
            _lender = e.LenderName ?? "";
            _name = e.Name;
            _amount = e.Amount;
            _rate = e.AnnualRatePercent;
            _tenure = e.TenureMonths;
            _rateType = e.RateType;
            _repayment = e.Repayment;
            _benchmark = e.Benchmark ?? "";
            _spread = e.SpreadPercent;
            _fee = e.ProcessingFee;
            _otherFees = e.OtherFees;
            _premium = e.InsurancePremium;
            // Recurring is checked before financed, so an offer with both flags set loads as
            // "recurring" and is saved back with only the recurring flag set.
            _premiumMode = e.InsuranceRecurring ? "recurring" : e.InsuranceFinanced ? "financed" : "upfront";
            _prepay = e.PrepaymentChargePercent;
            _foreclose = e.ForeclosureChargePercent;
            // Overwrites the default picked above, so an existing offer without a property stays
            // without one even when PropertyId is passed.
            _property = e.PropertyId?.ToString() ?? "";
            _notes = e.Notes ?? "";
        }

        // Gives an existing offer its figures straight away; a new offer with a zero amount
        // returns from PreviewAsync at once and shows the hint.
        await PreviewAsync();
    }

    /// <summary>The form as an offer; without a chosen name it is called after
    /// the lender and the rate.</summary>
    private OfferInput Input() => new OfferInput(
        Name: string.IsNullOrWhiteSpace(_name) ? $"{_lender.Trim()} {_rate:0.##}%" : _name.Trim(),
        LenderName: string.IsNullOrWhiteSpace(_lender) ? null : _lender.Trim(),
        Amount: _amount,
        AnnualRatePercent: _rate,
        TenureMonths: _tenure,
        RateType: _rateType,
        Repayment: _repayment,
        Benchmark: string.IsNullOrWhiteSpace(_benchmark) ? null : _benchmark.Trim(),
        SpreadPercent: _spread,
        ProcessingFee: _fee,
        OtherFees: _otherFees,
        InsurancePremium: _premium,
        InsuranceFinanced: _premiumMode == "financed",
        InsuranceRecurring: _premiumMode == "recurring",
        PrepaymentChargePercent: _prepay,
        ForeclosureChargePercent: _foreclose,
        PropertyId: Guid.TryParse(_property, out var p) ? p : null,
        Notes: string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim());

    /// <summary>
    /// Debounces the preview: only an edit not followed by another within 250 ms reaches
    /// PreviewAsync, and the event handler awaiting this call lets Blazor re-render afterwards.
    /// </summary>
    private async Task Touch()
    {
        // Cancels the delay of the edit before, whose Touch then returns without running a
        // preview.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();

        // The local cts, not the field, is passed to the delay, so each call waits on its own
        // token even after a later call replaces _debounce.
        try { await Task.Delay(250, cts.Token); }
        catch (TaskCanceledException) { return; }

        // Runs only for the latest edit of a burst; for example, three key presses 100 ms apart
        // lead to a single preview 250 ms after the third.
        await PreviewAsync();
    }

    /// <summary>
    /// Refreshes the preview from the current fields and stores either the result or the error
    /// message, so the render shows one or the other.
    /// </summary>
    private async Task PreviewAsync()
    {
        // Skips the service call for a zero or negative amount or tenure, and clears both results
        // so the hint text shows.
        if (_amount <= 0 || _tenure <= 0)
        {
            _preview = null;
            _previewError = null;
            return;
        }

        try
        {
            // Sends the whole form through Input(), so fields that do not trigger a preview
            // themselves are still included here.
            _preview = await Offers.PreviewAsync(Session.HouseholdId, Input(),
                DateOnly.FromDateTime(DateTime.Today));
            _previewError = null;
        }
        catch (Exception ex)
        {
            _preview = null;
            // Any exception from the service is turned into a message under the fields rather than
            // stopping the component.
            _previewError = ex.Message;
        }
    }

    /// <summary>
    /// Hands the current form to the parent and shows any exception message as the form's error;
    /// whether the save succeeded is otherwise up to the parent.
    /// </summary>
    private async Task SaveAsync()
    {
        // Clears the old message first, so a retry that succeeds leaves no stale error on screen.
        _error = null;
        try { await OnSave.InvokeAsync(Input()); }
        catch (Exception ex) { _error = ex.Message; }
    }
}
