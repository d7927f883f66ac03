/*
 * Renders a home-loan entry and edit form as a hand-built Blazor render tree, two-way binding each
 * input to a private field and returning the result to the parent through OnSave without storing
 * anything itself. OnInitializedAsync loads lender names, cash bank accounts, properties and
 * household members for the household in AppSession, seeds defaults, then overwrites them from
 * Existing when that is set. SaveAsync checks that selected borrower shares total 100%, packs
 * every field into a LoanInput and invokes OnSave. The parent owns the Busy flag, which disables
 * both buttons while it works.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Loans;
using TeldaRex.Application.Members;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Written as a plain ComponentBase with BuildRenderTree rather than Razor markup; the fields below
/// are the form state, and they are read only by the render tree and SaveAsync.
/// </summary>
public class LoanForm : ComponentBase
{
    /// <summary>
    /// Supplies the HouseholdId that scopes the account, property and member lists loaded at
    /// start-up.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IPropertyService Properties { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;
    [Inject] private IMemberService Members { get; set; } = default!;
    [Inject] private ILoanService Loans { get; set; } = default!;

    /// <summary>
    /// When set, its values replace the defaults in OnInitializedAsync and the heading and save
    /// button switch to edit wording; null means a new loan.
    /// </summary>
    [Parameter] public LoanInput? Existing { get; set; }
    /// <summary>
    /// Preselects the property in the "Finances" list for a new loan; when Existing is set,
    /// Existing.PropertyId replaces it even if that is null.
    /// </summary>
    [Parameter] public Guid? PropertyId { get; set; }
    /// <summary>
    /// True while the parent is saving: both buttons are disabled and the save button reads
    /// "Saving…".
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Receives the built LoanInput; persisting it is left to the parent.
    /// </summary>
    [Parameter] public EventCallback<LoanInput> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// _payingAccount and _property hold a Guid as text, with "" meaning none; SaveAsync turns them
    /// back into Guid? with Guid.TryParse, so "" or unparsable text becomes null.
    /// </summary>
    private string _name = "", _lender = "", _masked = "", _notes = "", _payingAccount = "", _property = "";
    /// <summary>
    /// _amount starts at 0, which keeps the save button disabled until a positive amount is
    /// entered.
    /// </summary>
    private decimal _amount, _rate = 8.5m;
    /// <summary>
    /// Defaults to 240 months (20 × 12) and instalments on the 5th.
    /// </summary>
    private int _tenure = 20 * 12, _paymentDay = 5;
    private RateType _rateType;
    /// <summary>
    /// Only _disbursement gets an explicit starting value; the other enum fields start at their
    /// type's default.
    /// </summary>
    private DisbursementPolicy _disbursement = DisbursementPolicy.Staged;
    private RepaymentPolicy _repayment;
    private InterestMethod _interest;
    private RateResetMode _reset;
    private DateTime _start = DateTime.Today;
    /// <summary>
    /// Null means no EMI start date was given, and it is passed on as null.
    /// </summary>
    private DateTime? _emiStart;
    /// <summary>
    /// Shown above the buttons when set; SaveAsync clears it on each attempt.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Only Name is used, to fill the lender suggestions.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name)> _lenders = Array.Empty<(Guid, string)>();
    private IReadOnlyList<AccountSummary> _banks = Array.Empty<AccountSummary>();
    private IReadOnlyList<PropertySummary> _properties = Array.Empty<PropertySummary>();

    // One entry per family member, with a share when they're a borrower.
    private readonly List<Borrower> _borrowers = new();
    /// <summary>
    /// Mutable so the checkbox and percent binders can write straight into the list entry they were
    /// rendered from; Id is the member id that BorrowerShare carries.
    /// </summary>
    private sealed class Borrower
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public bool Selected { get; set; }
        public decimal Percent { get; set; }
    }

    /// <summary>
    /// Each bound input follows Blazor's binding pattern: a formatted value attribute, a binder on
    /// an event that writes the field back, and SetUpdatesAttributeName so the renderer knows which
    /// attribute the browser changed. Sequence numbers are tied to source position, so items in a
    /// loop reuse the same numbers, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Number and date inputs exchange values in invariant format ('.' decimals, yyyy-MM-dd
        // dates), so binding does not depend on the current UI culture.
        var inv = CultureInfo.InvariantCulture;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card lf");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lf__head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "section-label");
        // Heading switches on whether an existing loan was passed in.
        builder.AddContent(6, Existing == null ? "New home loan" : "Loan details");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "lf__grid");

        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "field lf__field lf__field--name lf__field--wide");
        builder.AddMarkupContent(12, "<span>Name</span>");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "placeholder", "e.g. HDFC home loan");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_name));
        // Bound on oninput rather than onchange so the save button, whose disabled state checks
        // _name, re-renders on each keystroke.
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _name = v, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "field lf__field lf__field--lender");
        builder.AddMarkupContent(20, "<span>Lender</span>\n");
        builder.OpenElement(21, "input");
        // Links to the datalist below by its id, giving suggestions from known lenders while still
        // accepting any typed name.
        builder.AddAttribute(22, "list", "lf-lenders");
        builder.AddAttribute(23, "placeholder", "e.g. HDFC Bank");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_lender));
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _lender = v, _lender));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "datalist");
        builder.AddAttribute(28, "id", "lf-lenders");
        // One suggestion per lender name from ListLendersAsync; an empty list leaves a plain text
        // box.
        foreach (var lender in _lenders)
        {
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", lender.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "field lf__field");
        builder.AddMarkupContent(34, "<span>Loan account (masked)</span>");
        builder.OpenElement(35, "input");
        // Placeholder only; the text is stored and passed on as typed.
        builder.AddAttribute(36, "placeholder", "••••1234");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_masked));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _masked = v, _masked));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");

        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "field lf__field lf__field--amount");
        builder.AddMarkupContent(42, "<span>Sanctioned amount (₹)</span>");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "class", "num");
        builder.AddAttribute(45, "type", "number");
        builder.AddAttribute(46, "step", "1");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_amount, inv));
        // Parsed with the invariant culture, so "2500000.50" reads as two and a half million and
        // fifty paise whatever the browser locale.
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => _amount = v, _amount, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n");

        builder.OpenElement(50, "label");
        builder.AddAttribute(51, "class", "field lf__field lf__field--rate");
        builder.AddMarkupContent(52, "<span>Rate (% a year)</span>");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "class", "num");
        builder.AddAttribute(55, "type", "number");
        builder.AddAttribute(56, "step", "0.01");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(_rate, inv));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => _rate = v, _rate, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "field lf__field lf__field--tenure");
        builder.AddMarkupContent(62, "<span>Tenure (months)</span>");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "class", "num");
        builder.AddAttribute(65, "type", "number");
        builder.AddAttribute(66, "step", "1");
        builder.AddAttribute(67, "value", BindConverter.FormatValue(_tenure, inv));
        // The Save button also requires this to be above zero.
        builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _tenure = v, _tenure, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n");

        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "field lf__field");
        builder.AddMarkupContent(72, "<span>Rate type</span>\n");
        builder.OpenElement(73, "select");
        builder.AddAttribute(74, "value", BindConverter.FormatValue(_rateType));
        // The generic binder converts the selected option text back to a RateType value.
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder<RateType>(this, v => _rateType = v, _rateType));
        builder.SetUpdatesAttributeName("value");
        // Lists every RateType member, so adding a member adds an option; labels come from
        // Display.RateTypeLabel.
        foreach (var type in Enum.GetValues<RateType>())
        {
            builder.OpenElement(76, "option");
            // Boxed so the option value renders as the enum member name, which the binder above
            // can parse back.
            builder.AddAttribute(77, "value", (object)type);
            builder.AddContent(78, Display.RateTypeLabel(type));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n");

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "field lf__field lf__field--start");
        builder.AddMarkupContent(82, "<span>Sanctioned on</span>");
        builder.OpenElement(83, "input");
        builder.AddAttribute(84, "type", "date");
        // yyyy-MM-dd is the value format HTML date inputs use for both reading and writing.
        builder.AddAttribute(85, "value", BindConverter.FormatValue(_start, "yyyy-MM-dd", inv));
        builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => _start = v, _start, "yyyy-MM-dd", inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n");

        builder.OpenElement(88, "label");
        builder.AddAttribute(89, "class", "field lf__field lf__field--day");
        builder.AddMarkupContent(90, "<span>Instalment day of month</span>");
        builder.OpenElement(91, "input");
        builder.AddAttribute(92, "class", "num");
        builder.AddAttribute(93, "type", "number");
        // min and max constrain only the browser's spinner and its own validation; SaveAsync
        // passes _paymentDay on as entered.
        builder.AddAttribute(94, "min", "1");
        builder.AddAttribute(95, "max", "28");
        builder.AddAttribute(96, "value", BindConverter.FormatValue(_paymentDay, inv));
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _paymentDay = v, _paymentDay, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");

        builder.OpenElement(99, "label");
        builder.AddAttribute(100, "class", "field lf__field");
        builder.AddMarkupContent(101, "<span>Released</span>\n");
        builder.OpenElement(102, "select");
        builder.AddAttribute(103, "value", BindConverter.FormatValue(_disbursement));
        builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder<DisbursementPolicy>(this, v => _disbursement = v, _disbursement));
        builder.SetUpdatesAttributeName("value");
        // Unlike rate type, the disbursement options are listed one by one, so a new
        // DisbursementPolicy member needs its own option here.
        builder.OpenElement(105, "option");
        builder.AddAttribute(106, "value", (object)DisbursementPolicy.Staged);
        builder.AddContent(107, "In stages, against demands");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n");
        builder.OpenElement(109, "option");
        builder.AddAttribute(110, "value", (object)DisbursementPolicy.Single);
        builder.AddContent(111, "All at once");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n");

        builder.OpenElement(113, "label");
        builder.AddAttribute(114, "class", "field lf__field lf__field--repayment");
        builder.AddMarkupContent(115, "<span>While it is being released</span>\n");
        // Three fixed options; each option value renders as the RepaymentPolicy member name, which
        // the binder parses back.
        builder.OpenElement(116, "select");
        builder.AddAttribute(117, "value", BindConverter.FormatValue(_repayment));
        builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder<RepaymentPolicy>(this, v => _repayment = v, _repayment));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(119, "option");
        builder.AddAttribute(120, "value", (object)RepaymentPolicy.PreEmiThenEmi);
        builder.AddContent(121, "Pre-EMI (interest only), then EMI");
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n");
        builder.OpenElement(123, "option");
        builder.AddAttribute(124, "value", (object)RepaymentPolicy.TrancheEmi);
        builder.AddContent(125, "EMI on each tranche");
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n");
        builder.OpenElement(127, "option");
        builder.AddAttribute(128, "value", (object)RepaymentPolicy.FullEmi);
        builder.AddContent(129, "Full EMI from the first instalment");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n");

        builder.OpenElement(131, "label");
        builder.AddAttribute(132, "class", "field lf__field");
        builder.AddMarkupContent(133, "<span>Interest accrues</span>\n");
        builder.OpenElement(134, "select");
        builder.AddAttribute(135, "value", BindConverter.FormatValue(_interest));
        builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder<InterestMethod>(this, v => _interest = v, _interest));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(137, "option");
        builder.AddAttribute(138, "value", (object)InterestMethod.DailyReducing);
        builder.AddContent(139, "Daily reducing");
        builder.CloseElement();
        builder.AddMarkupContent(140, "\n");
        builder.OpenElement(141, "option");
        builder.AddAttribute(142, "value", (object)InterestMethod.MonthlyReducing);
        builder.AddContent(143, "Monthly reducing");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n");

        builder.OpenElement(145, "label");
        builder.AddAttribute(146, "class", "field lf__field");
        builder.AddMarkupContent(147, "<span>When the rate changes</span>\n");
        // Two fixed options; each option value renders as the RateResetMode member name, which the
        // binder parses back.
        builder.OpenElement(148, "select");
        builder.AddAttribute(149, "value", BindConverter.FormatValue(_reset));
        builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder<RateResetMode>(this, v => _reset = v, _reset));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(151, "option");
        builder.AddAttribute(152, "value", (object)RateResetMode.KeepEmiAdjustTenure);
        builder.AddContent(153, "Keep the EMI, change the tenure");
        builder.CloseElement();
        builder.AddMarkupContent(154, "\n");
        builder.OpenElement(155, "option");
        builder.AddAttribute(156, "value", (object)RateResetMode.KeepTenureAdjustEmi);
        builder.AddContent(157, "Keep the tenure, change the EMI");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n");

        builder.OpenElement(159, "label");
        builder.AddAttribute(160, "class", "field lf__field");
        builder.AddMarkupContent(161, "<span>EMI starts (optional)</span>");
        builder.OpenElement(162, "input");
        builder.AddAttribute(163, "type", "date");
        builder.AddAttribute(164, "value", BindConverter.FormatValue(_emiStart, "yyyy-MM-dd", inv));
        // Nullable binder, so clearing the date sets _emiStart back to null.
        builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => _emiStart = v, _emiStart, "yyyy-MM-dd", inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n");

        builder.OpenElement(167, "label");
        builder.AddAttribute(168, "class", "field lf__field lf__field--paying");
        builder.AddMarkupContent(169, "<span>Instalments paid from</span>\n");
        builder.OpenElement(170, "select");
        builder.AddAttribute(171, "value", BindConverter.FormatValue(_payingAccount));
        builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _payingAccount = v, _payingAccount));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(173, "option");
        // Empty value means no account; it is what is shown when _payingAccount is "", for example
        // when the household has no cash accounts.
        builder.AddAttribute(174, "value");
        builder.AddMarkupContent(175, "Pick a bank account…");
        builder.CloseElement();
        foreach (var bank in _banks)
        {
            builder.OpenElement(176, "option");
            // Renders the account Guid as text so it matches the string held in _payingAccount and
            // that option is shown as selected.
            builder.AddAttribute(177, "value", (object)bank.Id);
            builder.AddContent(178, bank.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n");

        builder.OpenElement(180, "label");
        builder.AddAttribute(181, "class", "field lf__field lf__field--property");
        builder.AddMarkupContent(182, "<span>Finances</span>\n");
        builder.OpenElement(183, "select");
        builder.AddAttribute(184, "value", BindConverter.FormatValue(_property));
        builder.AddAttribute(185, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _property = v, _property));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(186, "option");
        builder.AddAttribute(187, "value");
        builder.AddContent(188, "No property");
        builder.CloseElement();
        foreach (var property in _properties)
        {
            builder.OpenElement(189, "option");
            builder.AddAttribute(190, "value", (object)property.Id);
            builder.AddContent(191, property.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n");

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "field lf__field lf__field--borrowers lf__field--wide");
        builder.AddMarkupContent(195, "<span>Borrowers and shares</span>\n");
        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "lf__owners");
        // C# gives each foreach iteration its own borrower variable, so each row's lambdas write
        // to that row's Borrower only.
        foreach (var borrower in _borrowers)
        {
            builder.OpenElement(198, "label");
            builder.AddAttribute(199, "class", "lf__owner");
            builder.OpenElement(200, "input");
            builder.AddAttribute(201, "type", "checkbox");
            builder.AddAttribute(202, "checked", BindConverter.FormatValue(borrower.Selected));
            builder.AddAttribute(203, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => borrower.Selected = v, borrower.Selected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(204, " ");
            builder.AddContent(205, borrower.Name);
            builder.AddContent(206, " ");
            builder.OpenElement(207, "input");
            builder.AddAttribute(208, "class", "num lf__share");
            builder.AddAttribute(209, "type", "number");
            builder.AddAttribute(210, "step", "1");
            // Disabled while unchecked; an unchecked row keeps its Percent, but SaveAsync ignores
            // it.
            builder.AddAttribute(211, "disabled", !borrower.Selected);
            builder.AddAttribute(212, "value", BindConverter.FormatValue(borrower.Percent, inv));
            builder.AddAttribute(213, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => borrower.Percent = v, borrower.Percent, inv));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddContent(214, " %");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(215, "\n");

        builder.OpenElement(216, "label");
        builder.AddAttribute(217, "class", "field lf__field lf__field--notes lf__field--wide");
        builder.AddMarkupContent(218, "<span>Notes</span>");
        builder.OpenElement(219, "textarea");
        builder.AddAttribute(220, "rows", "2");
        builder.AddAttribute(221, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(222, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _notes = v, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Set only by SaveAsync's share check.
        if (_error != null)
        {
            builder.OpenElement(223, "p");
            builder.AddAttribute(224, "class", "set-note lf__error");
            builder.AddContent(225, _error);
            builder.CloseElement();
        }

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "lf__actions");
        builder.OpenElement(228, "button");
        builder.AddAttribute(229, "class", "btn lf__cancel");
        // Forwards the click to the parent's OnCancel callback; the form's own state is left as it
        // is.
        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(231, "disabled", Busy);
        builder.AddContent(232, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(233, "\n");
        builder.OpenElement(234, "button");
        builder.AddAttribute(235, "class", "btn btn--accent lf__save");
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Blocks saving with a blank name, a non-positive amount or a non-positive tenure; the
        // share total is checked only later, in SaveAsync.
        builder.AddAttribute(237, "disabled", Busy || string.IsNullOrWhiteSpace(_name) || _amount <= 0 || _tenure <= 0);
        // "Saving…" takes priority; otherwise the wording depends on whether Existing was given.
        builder.AddContent(238, Busy ? "Saving…" : Existing == null ? "Add loan" : "Save changes");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance. The lists are loaded one after another, and Blazor can
    /// render the form with the empty defaults before these awaits finish. Defaults are set first
    /// so that Existing can overwrite them afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _lenders = await Loans.ListLendersAsync();
        // Keeps cash accounts whose type is neither RealEstate nor Unknown; only these are offered
        // as the paying account.
        _banks = (await Accounts.ListAsync(Session.HouseholdId))
            .Where(a => a.AssetClass == AssetClass.Cash && a.Type != AccountType.RealEstate && a.Type != AccountType.Unknown).ToList();
        // Properties are listed as of today's date.
        _properties = await Properties.ListAsync(Session.HouseholdId, DateOnly.FromDateTime(DateTime.Today));
        var members = await Members.ListAsync(Session.HouseholdId);
        // Every household member becomes a row; the member whose relationship is Self starts
        // selected at 100% and the rest at 0%, so a new loan defaults to sole ownership by that
        // member.
        foreach (var m in members)
            _borrowers.Add(new Borrower { Id = m.Id, Name = m.DisplayName,
                Selected = m.Relationship == RelationshipType.Self, Percent = m.Relationship == RelationshipType.Self ? 100 : 0 });

        // Defaults to the first listed account, or "" when there are none.
        _payingAccount = _banks.FirstOrDefault()?.Id.ToString() ?? "";
        // Only applies for a new loan; the Existing block below replaces it.
        _property = PropertyId?.ToString() ?? "";

        // Every form field is overwritten from the existing loan; nullable strings become "" so
        // the text inputs never receive null.
        if (Existing is { } e)
        {
            _name = e.Name; _lender = e.LenderName ?? ""; _masked = e.MaskedAccountNumber ?? "";
            _amount = e.SanctionedAmount; _rate = e.AnnualRatePercent; _tenure = e.TenureMonths;
            _paymentDay = e.PaymentDay; _rateType = e.RateType; _disbursement = e.Disbursement;
            _repayment = e.Repayment; _interest = e.InterestMethod; _reset = e.DefaultResetMode;
            // DateOnly values become midnight DateTime values for the date inputs.
            _start = e.StartDate.ToDateTime(TimeOnly.MinValue);
            _emiStart = e.EmiStartDate?.ToDateTime(TimeOnly.MinValue);
            _payingAccount = e.PayingAccountId?.ToString() ?? "";
            _property = e.PropertyId?.ToString() ?? "";
            _notes = e.Notes ?? "";
            // Only when the loan has shares is the default Self selection cleared and replaced;
            // with no shares the Self row stays at 100%.
            if (e.Shares is { Count: > 0 })
            {
                foreach (var b in _borrowers) { b.Selected = false; b.Percent = 0; }
                foreach (var s in e.Shares)
                {
                    // Shares for a member no longer in the household match no row and are dropped,
                    // so the rebuilt total can fall short of 100%.
                    var b = _borrowers.FirstOrDefault(x => x.Id == s.MemberId);
                    if (b != null) { b.Selected = true; b.Percent = s.Percent; }
                }
            }
        }
    }

    /// <summary>
    /// Validates the borrower shares, builds the LoanInput and hands it to the parent. On a failed
    /// check it sets _error and returns without calling OnSave.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = null;

        // Includes every ticked member, even one whose share is 0%.
        var shares = _borrowers.Where(b => b.Selected)
            .Select(b => new BorrowerShare(b.Id, b.Percent)).ToList();
        // A tolerance of 0.05 points allows rounding: 33.33 + 33.33 + 33.33 = 99.99 passes, while
        // 60 + 39.9 = 99.9 fails. With no one ticked the check is skipped and an empty list is
        // sent.
        if (shares.Count > 0 && Math.Abs(shares.Sum(s => s.Percent) - 100) > 0.05m)
        { _error = "Borrower shares must add up to 100%."; return; }

        // The kind is fixed to Home and the day count to DayCount's default value. The lender and
        // masked account go through as typed, so an empty box becomes "" rather than null.
        var input = new LoanInput(
            _name.Trim(), LoanKind.Home, _lender, _masked, _amount, _tenure, _rate, _rateType,
            DateOnly.FromDateTime(_start), _paymentDay, _disbursement, _repayment, _interest,
            default(DayCount), _reset, 0,
            _emiStart is { } d ? DateOnly.FromDateTime(d) : null,
            Guid.TryParse(_property, out var p) ? p : null,
            Guid.TryParse(_payingAccount, out var a) ? a : null,
            shares.Count == 1 && _borrowers.Count == 1 ? null : shares, _notes);
        // Only the parent learns of the save; the form clears no fields, and Busy changes only if
        // the parent changes it.
        await OnSave.InvokeAsync(input);
    }
}
