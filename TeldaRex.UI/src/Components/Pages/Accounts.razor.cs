/*
 * Renders the household accounts page by building a Blazor render tree by hand. The page has a
 * header line with an add button, an add/edit modal while a form is open, then either an
 * empty-state card or account rows grouped by wealth group, followed by a list of household
 * members. LoadAsync fills the state the page shares: the account list filtered to the viewed
 * person, the members, the net-worth map that every shown total is read from, equity cost and
 * market value per account, unvested grant lines, and which accounts have a saved statement
 * password. It runs on first initialisation, whenever the viewed person changes, and after each
 * successful save or delete. Form edits pass through small setter callbacks into one FormModel,
 * and SaveAsync sends that model to the account service, then stores or removes the statement
 * password, then reloads.
 */
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Members;
using TeldaRex.Application.StockPlans;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

public partial class Accounts : ComponentBase, IDisposable
{
    /// <summary>
    /// The value-first summary of one account: the monogram tile, the money line, and the
    /// quiet figures that read under it.
    /// </summary>
    private enum RowKind
    {
        /// <summary>
        /// KindOf picks the kind from the account type, and BuildAccountRow then uses it to choose
        /// both the sub-line under the name and the headline figure on the right.
        /// </summary>
        Equity,
        Card,
        Plain,
    }

    /// <summary>One unvested grant line on an account: unit count, symbols, value when priced, when it lands next, and the currency the unit count is denominated in.</summary>
    private sealed record UnvestedLine(
        decimal Units,
        string Symbols,
        decimal? Value,
        string Currency,
        VestView? Next);

    /// <summary>
    /// Mutable state behind the add/edit modal. It exists only while _form is non-null, BeginEdit
    /// creates a fresh one each time, and CloseForm, a successful save or deleting the edited
    /// account discard it.
    /// </summary>
    private sealed class FormModel
    {
        /// <summary>
        /// A null Id makes SaveAsync call CreateAsync. A set Id makes it call UpdateAsync for that
        /// account and also changes the save button label from "Add account" to "Save".
        /// </summary>
        public Guid? Id { get; set; }
        public string? MaskedNumber { get; set; }
        public decimal OpeningBalance { get; set; }
        public Guid? MemberId { get; set; }
        public decimal? CreditLimit { get; set; }
        /// <summary>
        /// CreditLimit, StatementDay, DueDay and Apr are only shown for credit cards, but they stay
        /// in the model when the type changes; SaveAsync sends them only when Type is CreditCard.
        /// </summary>
        public int? StatementDay { get; set; }
        public int? DueDay { get; set; }
        public decimal? Apr { get; set; }
        /// <summary>
        /// Seeded in BeginEdit from the _hasPassword set built at the last load. It switches the
        /// password placeholder and shows the "Forget password" button, and ClearPassword turns it
        /// off.
        /// </summary>
        public bool HasSavedPassword { get; set; }
        /// <summary>
        /// When true, SaveAsync removes the stored secret and does not write NewPassword, even if a
        /// new password was typed after the button was clicked.
        /// </summary>
        public bool ClearPassword { get; set; }
        /// <summary>
        /// Toggled by the "+ New"/"Cancel" button; while true the inline name and relationship
        /// inputs for a new holder are rendered.
        /// </summary>
        public bool AddingHolder { get; set; }
        public string Name { get; set; } = "";
        public AccountType Type { get; set; } = AccountType.Savings;
        public AssetClass AssetClass { get; set; } = AssetClass.Cash;
        /// <summary>
        /// Starts at INR, which is the first entry of Currencies and so matches the first option in
        /// the currency select.
        /// </summary>
        public string Currency { get; set; } = "INR";
        /// <summary>
        /// An empty value means "leave the stored password as it is"; SaveAsync writes a secret
        /// only when this is non-empty.
        /// </summary>
        public string NewPassword { get; set; } = "";
        public string NewHolderName { get; set; } = "";
        public RelationshipType NewHolderRel { get; set; } = RelationshipType.Spouse;
    }

    /// <summary>
    /// For(householdId) gives the person being viewed, or null for the whole household, and its
    /// Changed event triggers a reload.
    /// </summary>
    [Inject] private PersonView View { get; set; } = default!;
    /// <summary>
    /// HouseholdId scopes every service call on this page, and SelfMemberId becomes the default
    /// holder of a new account.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    /// <summary>
    /// Statement passwords are stored here by account id, apart from the account record, so saving
    /// and deleting each touch both services.
    /// </summary>
    [Inject] private IStatementSecretStore Secrets { get; set; } = default!;
    [Inject] private NetWorthService NetWorth { get; set; } = default!;
    [Inject] private EquityQueryService Equity { get; set; } = default!;
    [Inject] private IMemberService MembersSvc { get; set; } = default!;
    [Inject] private IStockGrantService GrantsSvc { get; set; } = default!;
    [Inject] private IAccountService AccountsSvc { get; set; } = default!;

    /// <summary>
    /// Already narrowed to the viewed person by LoadAsync. When it is empty the page shows the
    /// empty-state card instead of the groups and member list.
    /// </summary>
    private List<AccountSummary> _accounts = [];
    /// <summary>
    /// The full household member list with no person filter, used for the member section, the
    /// header count and the holder dropdown.
    /// </summary>
    private List<MemberView> _members = [];
    /// <summary>
    /// The household net-worth total, read only as the denominator of the percentage in GroupStrip.
    /// </summary>
    private decimal _netWorthTotal;
    /// <summary>
    /// Per-account sums of holding cost and market value in INR, rebuilt on each load. Accounts
    /// with no holdings are absent, and EquityValue then falls back to LatestValue with no cost.
    /// </summary>
    private readonly Dictionary<Guid, (decimal Invested, decimal Current)> _equityByAccount = new();
    /// <summary>
    /// Account id to net-worth value, taken as is from the net-worth summary. AccountTotal reads it
    /// and treats a missing id as zero.
    /// </summary>
    private IReadOnlyDictionary<Guid, decimal> _worth = new Dictionary<Guid, decimal>();
    /// <summary>
    /// Ids of the currently visible accounts that have a saved statement password, cleared and
    /// refilled on every load.
    /// </summary>
    private readonly HashSet<Guid> _hasPassword = [];
    /// <summary>
    /// Holds one line per account that has active grants with unvested units left; an account
    /// missing here gets no unvested chip.
    /// </summary>
    private readonly Dictionary<Guid, UnvestedLine> _unvested = new();
    private FormModel? _form;
    /// <summary>
    /// The single account whose row shows Delete/Keep instead of the icons. Because it holds one
    /// id, asking to remove a second row cancels the first request.
    /// </summary>
    private Guid? _confirmDeleteId;
    /// <summary>
    /// True while a save or delete is awaiting the services. It disables the save button and
    /// changes its label to "Saving…".
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The message of the last failed save or delete. It is cleared by BeginEdit and at the start
    /// of SaveAsync, and it is drawn only inside the open form.
    /// </summary>
    private string? _error;

    /// <summary>
    /// The currency codes offered in the form. Symbol maps the same codes to glyphs, and any other
    /// code prints as itself.
    /// </summary>
    private static readonly string[] Currencies = ["INR", "USD", "EUR", "GBP", "AED", "SGD", "AUD", "CAD", "JPY"];

    /// <summary>
    /// Computed once for the new-holder relationship dropdown, in the enum's declared order.
    /// </summary>
    private static readonly RelationshipType[] Relationships = Enum.GetValues<RelationshipType>();

    /// <summary>
    /// The en-IN culture gives Indian digit grouping with "N0", so 1234567 prints as 12,34,567. It
    /// also gives a '.' decimal point, which the CSS widths and SVG points that use it need.
    /// </summary>
    private static readonly CultureInfo InrCulture = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Sequence numbers must stay fixed per call site so Blazor's diff can match frames between
    /// renders. Loop bodies reuse the same numbers on every pass, and each branch keeps its own
    /// number range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This outer wrapper is closed only after both the empty-state branch and the grouped
        // branch, so the modal, header and list all sit inside it; the style block follows it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reveal");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head__text");
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "page-sub");
        builder.AddContent(8, HeaderSub());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n        <div class=\"page-head__spacer\"></div>\r\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn--accent");
        // The null argument opens the form in add mode, with the holder preset to the signed-in
        // member.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(null)));
        builder.AddContent(13, "+ Add account");
        builder.CloseElement();
        builder.CloseElement();

        // The modal exists only while a form is open. Its OnClose calls CloseForm, which nulls
        // _form and so removes the modal on the next render.
        if (_form is not null)
        {
            builder.OpenComponent<Modal>(14);
            builder.AddComponentParameter(15, "Label", "Account");
            builder.AddComponentParameter(16, "OnClose", EventCallback.Factory.Create(this, CloseForm));
            builder.AddComponentParameter(17, "Width", "780px");
            // The form is passed as a RenderFragment delegate, so the Modal builds it during its
            // own render from whatever _form holds at that moment.
            builder.AddAttribute(18, "ChildContent", (RenderFragment)FormContent);
            builder.CloseComponent();
        }

        // The list is filtered to the viewed person, so this empty state also appears when the
        // household has accounts but none belong to that person.
        if (_accounts.Count == 0)
        {
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "card");
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "empty");
            builder.AddMarkupContent(225, "<div class=\"empty__spark\">&#9649;</div>\r\n                ");
            builder.AddMarkupContent(226, "<p>No accounts linked. Add your first account to start tracking balances.</p>\r\n                ");
            builder.OpenElement(227, "button");
            builder.AddAttribute(228, "class", "btn btn--accent");
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(null)));
            builder.AddContent(230, "+ Add account");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            BuildGroups(builder);
            // The member section is drawn only when there is at least one account to show and at
            // least one member.
            if (_members.Count > 0)
                BuildMembers(builder);
        }

        builder.CloseElement();
        builder.AddMarkupContent(384, "\r\n\r\n");
        // The stylesheet is emitted as raw markup on every render, right after the page wrapper.
        builder.AddMarkupContent(385, Styles);
    }

    /// <summary>The add/edit form inside the modal: what the account is, who holds it, card terms and the statement password.</summary>
    private void FormContent(RenderTreeBuilder builder)
    {
        // Only reached through the modal's child content, and the modal branch in BuildRenderTree
        // renders only while _form is set.
        var f = _form!;
        // Number inputs take invariant formatting, so the browser always receives '.' as the
        // decimal separator whatever the server culture is.
        var inv = CultureInfo.InvariantCulture;
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "acct-form");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "acct-grid");

        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "field");
        builder.AddMarkupContent(25, "<span>Name</span>");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "value", f.Name);
        // CreateBinder routes the browser's change event into SetName, and SetUpdatesAttributeName
        // tells Blazor that this event updates "value", so the attribute it tracks stays in step
        // with the input.
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, SetName, f.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "field");
        builder.AddMarkupContent(31, "<span>Type</span>");
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(f.Type, (CultureInfo?)null));
        // Changing the type goes through SetType, which also asks AccountClassRules for a
        // suggested asset class, so the asset class select can change by itself.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, SetType, f.Type, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        foreach (var t in Enum.GetValues<AccountType>())
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", t);
            builder.AddContent(37, Display.AccountTypeOption(t));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "label");
        builder.AddAttribute(39, "class", "field");
        builder.AddMarkupContent(40, "<span>Asset class</span>");
        builder.OpenElement(41, "select");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(f.AssetClass, (CultureInfo?)null));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, SetAssetClass, f.AssetClass, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        foreach (var c in Enum.GetValues<AssetClass>())
        {
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", c);
            builder.AddContent(46, Display.AssetClassLabel(c));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "field");
        builder.AddMarkupContent(49, "<span>Holder</span>");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "acct-holderrow");
        builder.OpenElement(52, "select");
        // The empty first option binds to a null MemberId, because the binder turns an empty
        // string into null for a nullable Guid.
        builder.AddAttribute(53, "value", BindConverter.FormatValue(f.MemberId, (CultureInfo?)null));
        builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, SetMemberId, f.MemberId, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(55, "option");
        builder.AddAttribute(56, "value", "");
        builder.AddContent(57, "—");
        builder.CloseElement();
        // Only members that IsHolderChoice allows are listed, so while a single person is viewed
        // the dropdown offers just that person.
        foreach (var m in _members.Where(IsHolderChoice))
        {
            builder.OpenElement(58, "option");
            builder.AddAttribute(59, "value", m.Id.ToString());
            builder.AddContent(60, HolderLabel(m));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", "btn");
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAddingHolder));
        // The same button both opens and cancels the new-holder inputs, and its label follows
        // AddingHolder.
        builder.AddContent(64, f.AddingHolder ? "Cancel" : "+ New");
        builder.CloseElement();
        builder.CloseElement();
        // The new-holder name and relationship are kept in the form model until Add succeeds, and
        // AddHolderAsync then clears the name and closes this row.
        if (f.AddingHolder)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "acct-newholder");
            builder.OpenElement(67, "input");
            builder.AddAttribute(68, "placeholder", "Name");
            builder.AddAttribute(69, "value", f.NewHolderName);
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, SetNewHolderName, f.NewHolderName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(71, "select");
            builder.AddAttribute(72, "value", BindConverter.FormatValue(f.NewHolderRel, (CultureInfo?)null));
            builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, SetNewHolderRel, f.NewHolderRel, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            foreach (var r in Relationships)
            {
                builder.OpenElement(74, "option");
                builder.AddAttribute(75, "value", r);
                builder.AddContent(76, r.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "class", "btn");
            // AddHolderAsync creates the member, reloads the member list and selects the new
            // member as holder, all without leaving the form.
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddHolderAsync));
            builder.AddContent(80, "Add");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(81, "label");
        builder.AddAttribute(82, "class", "field");
        builder.AddMarkupContent(83, "<span>Account number</span>");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "value", f.MaskedNumber);
        // A null MaskedNumber is given to the binder as an empty string, and whatever the user
        // types replaces it as a string.
        builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, SetMaskedNumber, f.MaskedNumber ?? ""));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(87, "label");
        builder.AddAttribute(88, "class", "field");
        builder.AddMarkupContent(89, "<span>Currency</span>");
        builder.OpenElement(90, "select");
        // The currency is bound as a plain string with no converter, because the options are the
        // codes themselves.
        builder.AddAttribute(91, "value", f.Currency);
        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, SetCurrency, f.Currency));
        builder.SetUpdatesAttributeName("value");
        foreach (var code in Currencies)
        {
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", code);
            builder.AddContent(95, code);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(96, "label");
        builder.AddAttribute(97, "class", "field");
        builder.AddMarkupContent(98, "<span>Opening balance</span>");
        builder.OpenElement(99, "input");
        builder.AddAttribute(100, "type", "number");
        builder.AddAttribute(101, "step", "0.01");
        builder.AddAttribute(102, "value", BindConverter.FormatValue(f.OpeningBalance, inv));
        builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, SetOpeningBalance, f.OpeningBalance, inv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Card terms appear only for the CreditCard type. Switching to another type hides them,
        // and SaveAsync then sends no limit and no terms.
        if (f.Type == AccountType.CreditCard)
        {
            builder.OpenElement(104, "label");
            builder.AddAttribute(105, "class", "field");
            builder.AddMarkupContent(106, "<span>Credit limit</span>");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "type", "number");
            builder.AddAttribute(109, "step", "1");
            builder.AddAttribute(110, "value", BindConverter.FormatValue(f.CreditLimit, inv));
            builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, SetCreditLimit, f.CreditLimit, inv));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(112, "label");
            builder.AddAttribute(113, "class", "field");
            builder.AddMarkupContent(114, "<span>Statement day</span>");
            builder.OpenElement(115, "input");
            builder.AddAttribute(116, "type", "number");
            // The min and max of 1 and 31 are browser hints only. Any integer the binder parses is
            // stored in StatementDay or DueDay as typed.
            builder.AddAttribute(117, "min", "1");
            builder.AddAttribute(118, "max", "31");
            builder.AddAttribute(119, "value", BindConverter.FormatValue(f.StatementDay, inv));
            builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, SetStatementDay, f.StatementDay, inv));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(121, "label");
            builder.AddAttribute(122, "class", "field");
            builder.AddMarkupContent(123, "<span>Due day</span>");
            builder.OpenElement(124, "input");
            builder.AddAttribute(125, "type", "number");
            builder.AddAttribute(126, "min", "1");
            builder.AddAttribute(127, "max", "31");
            builder.AddAttribute(128, "value", BindConverter.FormatValue(f.DueDay, inv));
            builder.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this, SetDueDay, f.DueDay, inv));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(130, "label");
            builder.AddAttribute(131, "class", "field");
            builder.AddMarkupContent(132, "<span>Interest (APR %)</span>");
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "type", "number");
            builder.AddAttribute(135, "step", "0.01");
            builder.AddAttribute(136, "value", BindConverter.FormatValue(f.Apr, inv));
            builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, SetApr, f.Apr, inv));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(138, "<p class=\"acct-cardnote\">Statement and due days are days of the month.</p>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(139, "<p class=\"acct-pwnote\">Statement password: kept on this device, so this account's protected statements open without asking.</p>");
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "acct-pwrow");
        builder.OpenElement(142, "input");
        builder.AddAttribute(143, "type", "password");
        // The saved password is never loaded back into the form. The placeholder only signals that
        // one exists, and typing here replaces it on save.
        builder.AddAttribute(144, "placeholder", f.HasSavedPassword ? "Saved: type to replace" : "Password (optional)");
        builder.AddAttribute(145, "value", f.NewPassword);
        builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, SetNewPassword, f.NewPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Offered only when a password is saved. Clicking it marks the password for removal and
        // hides the button, because HasSavedPassword turns false.
        if (f.HasSavedPassword)
        {
            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "class", "btn acct-pwclear");
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPassword));
            builder.AddContent(150, "Forget password");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "acct-actions");
        builder.OpenElement(153, "button");
        builder.AddAttribute(154, "class", "btn btn--accent");
        // Disabling the button while _busy blocks a second save from starting during the awaits of
        // the first.
        builder.AddAttribute(155, "disabled", _busy);
        builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // The label shows "Saving…" while busy; otherwise a null Id shows "Add account" and an
        // existing account shows "Save".
        builder.AddContent(157, _busy ? "Saving…" : f.Id is null ? "Add account" : "Save");
        builder.CloseElement();
        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "class", "btn");
        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseForm));
        builder.AddContent(161, "Cancel");
        builder.CloseElement();
        // Both SaveAsync and DeleteAsync write _error, and it is drawn only here, next to the form
        // buttons.
        if (_error is not null)
        {
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "acct-error");
            builder.AddContent(164, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One card per wealth group, the largest groups first, the biggest accounts first inside each.</summary>
    private void BuildGroups(RenderTreeBuilder builder)
    {
        builder.OpenElement(231, "div");
        builder.AddAttribute(232, "class", "acct-groups");
        // Groups are ordered by how many accounts they hold, with ties broken by the group enum's
        // order. A group of three accounts therefore comes before a group of two, whatever their
        // totals.
        var groups = _accounts.GroupBy(a => WealthOverview.GroupOf(a.Type))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key);
        foreach (var group in groups)
        {
            // Rows are sorted by the absolute worth-map value, so a card owing 50,000 ranks above
            // an account holding 20,000; equal values fall back to the account name.
            var rows = group.OrderByDescending(x => Math.Abs(AccountTotal(x))).ThenBy(x => x.Name).ToList();
            builder.OpenElement(233, "div");
            builder.AddAttribute(234, "class", "acct-groupcell");
            builder.OpenElement(235, "section");
            builder.AddAttribute(236, "class", "card acct-group");
            // The group key is written as the data-group attribute of the section, taken from the
            // enum value.
            builder.AddAttribute(237, "data-group", (object)group.Key);
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "acct-grouphead");
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "acct-grouptitle");
            builder.OpenElement(242, "span");
            builder.AddAttribute(243, "class", "section-label");
            builder.AddContent(244, GroupName(group.Key));
            builder.CloseElement();
            builder.AddMarkupContent(245, "\r\n                            ");
            builder.OpenElement(246, "span");
            builder.AddAttribute(247, "class", "chip");
            // The chip shows how many accounts are in the group.
            builder.AddContent(248, rows.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(249, "\r\n                        ");
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "acct-grouptotal num");
            // The group total sums the worth-map values and formats them with Money.Inr0, while
            // plain and card rows show amounts in the account's own currency.
            builder.AddContent(252, Money.Inr0(rows.Sum(AccountTotal)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(253, "\r\n                    ");
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "class", "acct-cards");
            foreach (var account in rows)
                BuildAccountRow(builder, account);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildAccountRow(RenderTreeBuilder builder, AccountSummary a)
    {
        // The kind chosen here drives both the block under the name and the figure block further
        // down.
        var kind = KindOf(a.Type);
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, "class", "acct-card");
        builder.OpenElement(258, "span");
        // The tile tint and monogram both prefer the institution name and fall back to the account
        // name.
        builder.AddAttribute(259, "class", "tile tile--sm " + TileTint(a));
        builder.AddContent(260, Monogram(a));
        builder.CloseElement();
        builder.AddMarkupContent(261, "\r\n                                ");
        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "acct-card__id");
        builder.OpenElement(264, "span");
        builder.AddAttribute(265, "class", "acct-card__name");
        builder.AddAttribute(266, "title", a.Name);
        builder.AddContent(267, a.Name);
        builder.CloseElement();
        builder.AddMarkupContent(268, "\r\n                                    ");
        builder.OpenElement(269, "span");
        builder.AddAttribute(270, "class", "acct-card__meta");
        // Subtitle can be null and is dropped by the filter. MetaLine always includes the asset
        // class label, so the line is never empty; it reads like "Institution · 1234 · holder ·
        // class".
        builder.AddContent(271, string.Join(" · ", new[] { Subtitle(a), MetaLine(a) }.Where(x => !string.IsNullOrEmpty(x))));
        builder.CloseElement();
        if (kind == RowKind.Card)
        {
            // Utilisation is computed before the limit check. CardUtilPct returns 0 with no limit,
            // but the bar is only drawn when the limit is positive.
            var util = CardUtilPct(a);
            // A null limit fails this comparison, so such cards take the "No credit limit set"
            // branch together with cards whose limit is zero.
            if (a.CreditLimit > 0m)
            {
                builder.OpenElement(272, "div");
                builder.AddAttribute(273, "class", "acct-card__barrow");
                builder.OpenElement(274, "div");
                builder.AddAttribute(275, "class", "bar");
                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "bar__fill " + UtilClass(util));
                // The bar width keeps one decimal in en-IN format with a '.' point, so 37.46
                // becomes "width:37.5%".
                builder.AddAttribute(278, "style", "width:" + util.ToString("0.#", InrCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(279, "\r\n                                                ");
                builder.OpenElement(280, "span");
                builder.AddAttribute(281, "class", "acct-card__pct num");
                // The text rounds to a whole percent, so the same 37.46 reads "37% of" followed by
                // the limit in the card's currency.
                builder.AddContent(282, util.ToString("0"));
                builder.AddContent(283, "% of ");
                builder.AddContent(284, MoneyOrDash(a.CreditLimit, a.Currency));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(285, "<span class=\"acct-card__sub\">No credit limit set</span>");
            }
        }
        else if (kind == RowKind.Equity)
        {
            // Only the cost is used here. It is null for accounts with no holdings, which removes
            // the Invested part of the sub-line.
            var invested = EquityValue(a).Invested;
            builder.OpenElement(286, "span");
            builder.AddAttribute(287, "class", "acct-card__sub num");
            builder.AddContent(288, EquitySub(a, invested));
            builder.CloseElement();
            // The chip appears only for accounts that have a grant line, and it links to the plans
            // tab. The unit count keeps up to four decimals, so 12.5 prints as "12.5", and several
            // symbols are joined with "/".
            if (_unvested.TryGetValue(a.Id, out var line))
            {
                builder.OpenElement(289, "a");
                builder.AddAttribute(290, "class", "acct-card__unvested");
                builder.AddAttribute(291, "href", "wealth?tab=plans");
                builder.AddAttribute(292, "title", "Granted, not yet vested: not counted in net worth");
                builder.OpenElement(293, "b");
                builder.AddAttribute(294, "class", "num");
                builder.AddContent(295, line.Units.ToString("0.####"));
                builder.AddContent(296, " ");
                builder.AddContent(297, line.Symbols);
                builder.AddContent(298, " unvested");
                builder.CloseElement();
                // Shows the earliest scheduled vest across the account's grants as day and short
                // month, for example "5 Mar".
                if (line.Next is { } next)
                {
                    builder.OpenElement(299, "span");
                    builder.AddMarkupContent(300, " · next ");
                    builder.AddContent(301, next.Date.ToString("d MMM"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(302, "\r\n                                ");
        builder.OpenElement(303, "div");
        builder.AddAttribute(304, "class", "acct-card__figure");
        // Card rows lead with the amount used, in the card's own currency and labelled
        // "outstanding".
        if (kind == RowKind.Card)
        {
            builder.OpenElement(305, "span");
            builder.AddAttribute(306, "class", "acct-card__balance num");
            builder.AddContent(307, MoneyOrDash(a.CreditUsed, a.Currency));
            builder.CloseElement();
            builder.AddMarkupContent(308, "\r\n                                        ");
            builder.AddMarkupContent(309, "<span class=\"acct-card__word\">outstanding</span>");
        }
        else if (kind == RowKind.Equity)
        {
            // The headline is the worth-map value printed as INR. The holdings' market value is
            // used only for the percentage change beside it.
            var (invested, current) = EquityValue(a);
            builder.OpenElement(310, "span");
            builder.AddAttribute(311, "class", "acct-card__balance num");
            builder.AddContent(312, MoneyOrDash(AccountTotal(a), "INR"));
            builder.CloseElement();
            // The cost must be positive, which keeps PlPct from dividing by zero. For example, a
            // cost of 100,000 and a current value of 103,200 show "▲ 3.2%" with the gain class.
            if (invested is { } cost && cost > 0m)
            {
                var gain = current - cost;
                builder.OpenElement(313, "span");
                builder.AddAttribute(314, "class", "acct-card__delta num " + (gain >= 0m ? "gain" : "loss"));
                builder.AddContent(315, PlPct(cost, current));
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(316, "span");
            // Plain rows print LatestValue in the account's currency, add the loss class when it
            // is negative, and show a dash when there is no value.
            builder.AddAttribute(317, "class", "acct-card__balance num " + (a.LatestValue < 0m ? "loss" : ""));
            builder.AddContent(318, MoneyOrDash(a.LatestValue, a.Currency));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(319, "\r\n                                ");
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "acct-card__actions");
        // While this row is awaiting confirmation, the icons give way to Delete and Keep. Keep
        // only clears the id, and Blazor re-renders after the click.
        if (_confirmDeleteId == a.Id)
        {
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "class", "btn acct-mini acct-danger");
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(a.Id)));
            builder.AddContent(325, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(326, "\r\n                                        ");
            builder.OpenElement(327, "button");
            builder.AddAttribute(328, "class", "btn acct-mini");
            builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteId = null));
            builder.AddContent(330, "Keep");
            builder.CloseElement();
        }
        else
        {
            // Only credit cards get a link to their detail page under /accounts/{id}.
            if (a.Type == AccountType.CreditCard)
            {
                builder.OpenElement(331, "a");
                builder.AddAttribute(332, "class", "acct-icon");
                builder.AddAttribute(333, "href", "/accounts/" + a.Id);
                builder.AddAttribute(334, "title", "Details");
                builder.AddAttribute(335, "aria-label", "Details of " + a.Name);
                builder.OpenComponent<Icon>(336);
                builder.AddComponentParameter(337, "Name", "chevron-right");
                builder.AddComponentParameter(338, "Size", 15d);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(339, "button");
            builder.AddAttribute(340, "class", "acct-icon");
            builder.AddAttribute(341, "title", "Edit");
            builder.AddAttribute(342, "aria-label", "Edit " + a.Name);
            // Editing reloads the account detail from the service rather than reusing this summary
            // row.
            builder.AddAttribute(343, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(a.Id)));
            builder.OpenComponent<Icon>(344);
            builder.AddComponentParameter(345, "Name", "pencil");
            builder.AddComponentParameter(346, "Size", 14d);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(347, "\r\n                                        ");
            builder.OpenElement(348, "button");
            builder.AddAttribute(349, "class", "acct-icon acct-icon--remove");
            builder.AddAttribute(350, "title", "Remove");
            builder.AddAttribute(351, "aria-label", "Remove " + a.Name);
            // The first click only marks the row. The account is deleted only when the Delete
            // button that then appears is clicked.
            builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteId = a.Id));
            builder.OpenComponent<Icon>(353);
            builder.AddComponentParameter(354, "Name", "x");
            builder.AddComponentParameter(355, "Size", 15d);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Each household member with the accounts they hold and what those accounts are worth.</summary>
    private void BuildMembers(RenderTreeBuilder builder)
    {
        builder.OpenElement(356, "div");
        builder.AddAttribute(357, "class", "card acct-members");
        builder.AddMarkupContent(358, "<div class=\"section-label\">Household members</div>\r\n                ");
        builder.OpenElement(359, "div");
        builder.AddAttribute(360, "class", "acct-memberlist");
        foreach (var member in _members)
        {
            // The count runs over the filtered account list, so while one person is viewed the
            // other members show 0 accounts.
            var linked = _accounts.Count(a => a.MemberId == member.Id);
            builder.OpenElement(361, "div");
            builder.AddAttribute(362, "class", "acct-member");
            builder.OpenElement(363, "span");
            builder.AddAttribute(364, "class", "acct-avatar");
            // The avatar uses the same two-letter rule as the account monograms.
            builder.AddContent(365, Initials(member.DisplayName));
            builder.CloseElement();
            builder.AddMarkupContent(366, "\r\n                            ");
            builder.OpenElement(367, "div");
            builder.AddAttribute(368, "class", "acct-memberbody");
            builder.OpenElement(369, "span");
            builder.AddAttribute(370, "class", "acct-membername");
            builder.AddContent(371, member.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(372, "\r\n                                ");
            builder.OpenElement(373, "span");
            builder.AddAttribute(374, "class", "acct-memberrole");
            // The member marked Self is labelled "Me"; other members show their relationship name.
            builder.AddContent(375, member.Relationship == RelationshipType.Self ? "Me" : member.Relationship.ToString());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(376, "\r\n                            ");
            builder.OpenElement(377, "span");
            builder.AddAttribute(378, "class", "acct-memberlinked num");
            // The worth total appears only for members who hold at least one shown account, summed
            // from the worth map and formatted compactly.
            if (linked > 0)
            {
                builder.OpenElement(379, "b");
                builder.AddContent(380, Money.Compact(_accounts.Where(a => a.MemberId == member.Id).Sum(AccountTotal)));
                builder.CloseElement();
            }
            // The count is followed by "account" for exactly one and "accounts" otherwise,
            // including zero.
            builder.AddContent(381, linked);
            builder.AddContent(382, " ");
            builder.AddContent(383, linked == 1 ? "account" : "accounts");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Any group kind without its own case is labelled "Other assets".
    /// </summary>
    private static string GroupName(WealthGroupKind kind) => kind switch
    {
        WealthGroupKind.Banking => "Banking",
        WealthGroupKind.Investments => "Investments",
        WealthGroupKind.StockPlans => "Stock plans",
        WealthGroupKind.CreditAndLoans => "Credit & loans",
        _ => "Other assets",
    };

    /// <summary>The currency's symbol, or the code itself for codes without a familiar glyph.</summary>
    private static string Symbol(string currency) => currency switch
    {
        "INR" => "₹",
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "AED" => "AED",
        "SGD" => "S$",
        "AUD" => "A$",
        "CAD" => "C$",
        "JPY" => "¥",
        _ => currency,
    };

    /// <summary>
    /// The component subscribes before the first load, and Dispose removes the handler again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        View.Changed += OnPersonChanged;
        await LoadAsync();
    }

    /// <summary>
    /// The change event is not a Blazor UI event, so the handler moves onto the renderer's context
    /// with InvokeAsync, reloads, and calls StateHasChanged itself. The returned task is discarded.
    /// </summary>
    private void OnPersonChanged() => _ = InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Unsubscribing stops the injected view from calling back into a component that has been
    /// removed.
    /// </summary>
    public void Dispose() => View.Changed -= OnPersonChanged;

    private async Task LoadAsync()
    {
        // A null person means the whole household, so no account is filtered out.
        var person = View.For(Session.HouseholdId);
        var all = await AccountsSvc.ListAsync(Session.HouseholdId);
        // With a person selected, only accounts whose MemberId equals that person are kept;
        // accounts with no holder are excluded too.
        _accounts = all.Where(a => !person.HasValue || a.MemberId == person).ToList();
        var members = await MembersSvc.ListAsync(Session.HouseholdId);
        _members = [.. members];
        // People own assets, so the household net-worth grand total and each member's
        // share come from the same shared, unfiltered worth map.
        var net = await NetWorth.GetSummaryAsync(Session.HouseholdId);
        // The total and the per-account map come from one summary call, so group totals, row
        // figures and member sums all agree with each other.
        _netWorthTotal = net.Total;
        _worth = net.AccountValues;
        _equityByAccount.Clear();
        var holdings = await Equity.GetHoldingsAsync(Session.HouseholdId);
        // Holdings are grouped per account, with their INR cost and INR market value summed; the
        // map is cleared first so removed holdings do not linger.
        foreach (var g in holdings.GroupBy(h => h.AccountId))
            _equityByAccount[g.Key] = (g.Sum(h => h.InvestedInr), g.Sum(h => h.MarketValueInr));

        // Vesting lives at the account, never on the grant: rolling granted-but-unvested shares
        // into holdings would count assets that do not exist yet and could fire a concentration
        // threshold off shares the household has not earned.
        var price = holdings.Where(h => h.Quantity > 0).GroupBy(h => h.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().MarketValueNative / g.First().Quantity, StringComparer.OrdinalIgnoreCase);
        // The price map above takes, per symbol and ignoring case, the first holding with a
        // positive quantity and divides its native market value by its quantity; for example, 10
        // units worth 1,500 give 150.
        _unvested.Clear();
        // Grants are listed as of today. Only active grants with unvested units left are kept, and
        // they are grouped by the account they pay into.
        foreach (var grp in (await GrantsSvc.ListAsync(Session.HouseholdId, DateOnly.FromDateTime(DateTime.Today)))
            .Where(r => r.Status == GrantStatus.Active && r.UnvestedUnits > 0).GroupBy(r => r.AccountId))
        {
            // Units are summed across all symbols of the account, so 40 of one symbol and 10 of
            // another show as 50 with both symbols.
            var units = grp.Sum(x => x.UnvestedUnits);
            // A value is set only when every grant's symbol has a price; one unpriced symbol makes
            // the whole value null.
            var priced = grp.All(x => price.ContainsKey(x.Symbol));
            // The next vest is the earliest scheduled one across all grants on the account, or
            // null when none is scheduled.
            var next = grp.SelectMany(x => x.Vests).Where(v => v.Status == VestStatus.Scheduled).OrderBy(v => v.Date).FirstOrDefault();
            // The symbols are deduplicated before joining, and the currency is taken from the
            // first grant in the group.
            _unvested[grp.Key] = new UnvestedLine(units, string.Join("/", grp.Select(x => x.Symbol).Distinct()),
                priced ? grp.Sum(x => x.UnvestedUnits * price[x.Symbol]) : null, grp.First().Currency, next);
        }
        // Password flags are checked only for the visible accounts, with one awaited lookup per
        // account in turn.
        _hasPassword.Clear();
        foreach (var account in _accounts)
            if (await Secrets.HasAsync(account.Id)) _hasPassword.Add(account.Id);
    }

    private async Task BeginEdit(Guid? id)
    {
        // Opening any form clears an old error and any pending delete confirmation.
        _error = null;
        _confirmDeleteId = null;
        if (id is null)
        {
            // New accounts default to the signed-in person so they don't have to
            // pick one from the dropdown every time.
            _form = new FormModel { MemberId = Session.SelfMemberId };
            return;
        }
        // The detail is fetched fresh. If it comes back null, _form is left as it was and no modal
        // opens.
        var detail = await AccountsSvc.GetAsync(Session.HouseholdId, id.Value);
        if (detail is null) return;
        _form = new FormModel
        {
            Id = detail.Id, Name = detail.Name, Type = detail.Type, AssetClass = detail.AssetClass,
            MaskedNumber = detail.MaskedNumber, OpeningBalance = detail.OpeningBalance,
            Currency = detail.Currency, MemberId = detail.MemberId,
            CreditLimit = detail.CreditLimit,
            StatementDay = detail.Card?.StatementDayOfMonth,
            DueDay = detail.Card?.PaymentDueDayOfMonth,
            Apr = detail.Card?.InterestRateApr,
            HasSavedPassword = _hasPassword.Contains(detail.Id),
        };
    }

    /// <summary>
    /// Closing drops every unsaved edit, including a pending "Forget password".
    /// </summary>
    private void CloseForm() => _form = null;

    private void SetName(string value) => _form!.Name = value;

    private void SetMemberId(Guid? value) => _form!.MemberId = value;

    /// <summary>Only the person being viewed is offered as holder; with no one picked, everyone is.</summary>
    private bool IsHolderChoice(MemberView m)
    {
        // The viewed person is asked for on each call, which means once per member every time the
        // form renders.
        var person = View.For(Session.HouseholdId);
        return !person.HasValue || m.Id == person.Value;
    }

    private void ToggleAddingHolder() => _form!.AddingHolder = !_form.AddingHolder;

    private void SetNewHolderName(string value) => _form!.NewHolderName = value;

    private void SetNewHolderRel(RelationshipType value) => _form!.NewHolderRel = value;

    /// <summary>A new account type suggests its asset class.</summary>
    private void SetType(AccountType value)
    {
        _form!.Type = value;
        // The current asset class is passed along with the new type, and the rule's result
        // replaces the asset class in the form.
        _form.AssetClass = AccountClassRules.Suggested(_form.Type, _form.AssetClass);
    }

    private void SetAssetClass(AssetClass value) => _form!.AssetClass = value;

    private void SetMaskedNumber(string value) => _form!.MaskedNumber = value;

    private void SetCurrency(string value) => _form!.Currency = value;

    private void SetCreditLimit(decimal? value) => _form!.CreditLimit = value;

    private void SetStatementDay(int? value) => _form!.StatementDay = value;

    private void SetDueDay(int? value) => _form!.DueDay = value;

    private void SetApr(decimal? value) => _form!.Apr = value;

    private void SetOpeningBalance(decimal value) => _form!.OpeningBalance = value;

    private void SetNewPassword(string value) => _form!.NewPassword = value;

    private async Task AddHolderAsync()
    {
        // A blank or whitespace name does nothing; the name is trimmed before the member is
        // created.
        if (_form is null || string.IsNullOrWhiteSpace(_form.NewHolderName)) return;
        var newId = await MembersSvc.CreateAsync(Session.HouseholdId, _form.NewHolderName.Trim(), _form.NewHolderRel);
        var members = await MembersSvc.ListAsync(Session.HouseholdId);
        // Only the member list is reloaded; the accounts and totals stay as they were until the
        // next full load.
        _members = [.. members];
        _form.MemberId = newId;
        _form.AddingHolder = false;
        _form.NewHolderName = "";
    }

    /// <summary>Marks the saved password for deletion; persisted on the next save.</summary>
    private void ClearPassword()
    {
        if (_form is null) return;
        // Once set, the flag stays for the rest of this form. SaveAsync checks it before
        // NewPassword, so the password is removed on save.
        _form.ClearPassword = true;
        _form.HasSavedPassword = false;
        _form.NewPassword = "";
    }

    private async Task SaveAsync()
    {
        // A missing or blank name makes save a silent no-op, with no error shown.
        if (_form is null || string.IsNullOrWhiteSpace(_form.Name)) return;
        // The busy flag is set before the first await so the save button is already disabled while
        // the service calls run.
        _busy = true; _error = null;
        try
        {
            // Non-card types send a null limit and null card terms, which drops any card fields
            // left over from an earlier type.
            var isCard = _form.Type == AccountType.CreditCard;
            decimal? creditLimit = isCard ? _form.CreditLimit : null;
            var card = isCard ? new CardTerms(_form.StatementDay, _form.DueDay, _form.Apr) : null;
            Guid accountId;
            // A null Id creates the account with the trimmed name and takes the new id from the
            // service, so the password step below can use it.
            if (_form.Id is null)
                accountId = await AccountsSvc.CreateAsync(Session.HouseholdId, _form.Name.Trim(), _form.Type, _form.AssetClass,
                    _form.MaskedNumber, null, _form.OpeningBalance, _form.Currency, _form.MemberId,
                    creditLimit: creditLimit, card: card);
            else
            {
                // Updates keep the existing id and send the same trimmed fields as a create.
                accountId = _form.Id.Value;
                await AccountsSvc.UpdateAsync(Session.HouseholdId, accountId, _form.Name.Trim(), _form.Type, _form.AssetClass,
                    _form.MaskedNumber, _form.OpeningBalance, _form.Currency, _form.MemberId,
                    creditLimit: creditLimit, card: card);
            }
            // The statement password is stored apart from the account change itself.
            if (_form.ClearPassword)
                await Secrets.RemoveAsync(accountId);
            else if (!string.IsNullOrEmpty(_form.NewPassword))
                await Secrets.SetAsync(accountId, _form.NewPassword);
            // The form closes and the page reloads only after both the account call and the
            // password step succeed. If either throws, the form stays open with the error, even if
            // the account was already saved.
            _form = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task DeleteAsync(Guid id)
    {
        // No form may be open here, so the busy flag only affects a save button if the modal is
        // showing.
        _busy = true;
        try
        {
            // The account is deleted before its secret; if deletion throws, the secret stays and
            // the error message is kept for display.
            await AccountsSvc.DeleteAsync(Session.HouseholdId, id);
            await Secrets.RemoveAsync(id);
            // On failure this line is skipped, so the row keeps its Delete/Keep buttons and the
            // error is stored.
            _confirmDeleteId = null;
            // If the deleted account is the one being edited, its form is closed too.
            if (_form?.Id == id) _form = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cards lead with what is owed; equity accounts lead with their value plus a quiet
    /// sub-line; every other account is a single figure.
    /// </summary>
    private static RowKind KindOf(AccountType type) => type switch
    {
        AccountType.CreditCard => RowKind.Card,
        AccountType.Equity or AccountType.RsuAccount or AccountType.EsppAccount or AccountType.Epf or AccountType.Nps => RowKind.Equity,
        _ => RowKind.Plain,
    };

    /// <summary>The one line under the page title: what is here at all, before the grid renders.</summary>
    private string HeaderSub()
    {
        // With no visible accounts, the header gives a general description instead of a count.
        if (_accounts.Count == 0)
            return "Bank, card and investment accounts in one place";
        // For example, three accounts and two members read "3 accounts across 2 members". The
        // member count is the whole household, not the filtered view.
        var accounts = _accounts.Count == 1 ? "1 account" : $"{_accounts.Count} accounts";
        var people = _members.Count;
        return people > 0
            ? $"{accounts} across {people} {(people == 1 ? "member" : "members")}"
            : accounts;
    }

    /// <summary>The institution and mask are one detail, never two echoing lines.</summary>
    private static string? Subtitle(AccountSummary a)
    {
        // With only one part present, it stands alone. With neither, the result is null, and
        // BuildAccountRow drops it from the meta line.
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(a.InstitutionName)) parts.Add(a.InstitutionName!);
        if (!string.IsNullOrWhiteSpace(a.MaskedNumber)) parts.Add(a.MaskedNumber!);
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>Holder, asset class, and a non-INR currency: the facts worth seeing, nothing more.</summary>
    private static string MetaLine(AccountSummary a)
    {
        // The asset class is always added, so the result is never empty. The currency is added
        // only when it is not INR, compared ignoring case.
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(a.HolderName)) parts.Add(a.HolderName!);
        parts.Add(Display.AssetClassLabel(a.AssetClass));
        if (!string.Equals(a.Currency, "INR", StringComparison.OrdinalIgnoreCase)) parts.Add(a.Currency);
        return string.Join(" · ", parts);
    }

    /// <summary>Invested beside cash: the latest valuation already folds cash in, so the two do not double up.</summary>
    private string EquitySub(AccountSummary a, decimal? invested)
    {
        // The cost is always printed as INR, while the cash balance uses the account's own
        // currency. With neither, the row reads "No holdings valued yet".
        var parts = new List<string>(2);
        if (invested is { } cost) parts.Add("Invested " + MoneyOrDash(cost));
        if (a.CashBalance != 0) parts.Add("Cash " + MoneyOrDash(a.CashBalance, a.Currency));
        return parts.Count > 0 ? string.Join(" · ", parts) : "No holdings valued yet";
    }

    /// <summary>An account with no institution name monograms off its own name.</summary>
    private static string Monogram(AccountSummary a)
        => Initials(string.IsNullOrWhiteSpace(a.InstitutionName) ? a.Name : a.InstitutionName!);

    /// <summary>Two letters, no dots: the first and last word for a long name, the first two letters for a short one.</summary>
    private static string Initials(string name)
    {
        // Splitting drops repeated spaces. "Joint savings account" gives "JA", "bank" gives "BA",
        // "x" gives "X", and an empty or all-space name gives "?".
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        if (words.Length == 1) return words[0].Length >= 2 ? words[0][..2].ToUpperInvariant() : words[0].ToUpperInvariant();
        return char.ToUpperInvariant(words[0][0]) + "" + char.ToUpperInvariant(words[^1][0]);
    }

    /// <summary>
    /// The monogram tile's tint, fixed per asset class wherever a class tells on its
    /// own; only the banks fall back to a deterministic pick, so two institutions do
    /// not share a colour by accident.
    /// </summary>
    private static string TileTint(AccountSummary a)
    {
        // Real estate, the equity-like classes, and cash or fixed income get fixed tints; every
        // other class falls through to the hash below.
        switch (a.AssetClass)
        {
            case AssetClass.RealEstate:
                return "tile--gold";
            case AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund or AssetClass.Retirement:
                return "tile--blue";
            case AssetClass.Cash or AssetClass.FixedIncome:
                return "tile--green";
        }
        // The seed is the institution name, or the account name when there is none, so accounts at
        // the same institution share a tint.
        var seed = string.IsNullOrWhiteSpace(a.InstitutionName) ? a.Name : a.InstitutionName!;
        var hash = 0;
        // The hash is computed from the characters themselves and masked to non-negative at each
        // step, so it gives the same tint in every process. For example, "AB" gives 65, then
        // 65×31+66 = 2081, and 2081 % 3 = 2 gives tile--blue.
        foreach (var ch in seed) unchecked { hash = hash * 31 + ch & 0x7fffffff; }
        return (hash % 3) switch { 0 => "tile--green", 1 => "tile--gold", _ => "tile--blue" };
    }

    /// <summary>
    /// Other members read like "Name (Spouse)", using the relationship's enum name.
    /// </summary>
    private static string HolderLabel(MemberView m) => m.Relationship == RelationshipType.Self ? "Me" : $"{m.DisplayName} ({m.Relationship})";

    /// <summary>
    /// Market value and cost paired on one holder path: accounts with no holdings at all
    /// fall back to the ledger's latest valuation, and that fallback carries no cost, so
    /// the invested sub-line quietly collapses rather than borrowing the wrong number.
    /// </summary>
    private (decimal? Invested, decimal Current) EquityValue(AccountSummary a)
        => _equityByAccount.TryGetValue(a.Id, out var v) ? (v.Item1, v.Item2) : (null, a.LatestValue ?? 0m);

    /// <summary>
    /// The account's share of net worth, read from the same worth map the grand total
    /// comes from; zero for an account the map does not hold.
    /// </summary>
    private decimal AccountTotal(AccountSummary a) => _worth.GetValueOrDefault(a.Id);

    /// <summary>
    /// "N accounts · x% of net worth" for a group; card groups instead show the card
    /// count, what is owed, and how much of the combined limit is used.
    /// </summary>
    private string GroupStrip(AccountType type, IReadOnlyList<AccountSummary> rows)
    {
        // The card branch is chosen from the type passed in, not from the rows, so the caller
        // decides whether this is a card strip.
        var n = rows.Count;
        var noun = n == 1 ? "account" : "accounts";
        if (KindOf(type) == RowKind.Card)
        {
            var owed = rows.Sum(r => r.CreditUsed);
            var limit = rows.Sum(r => r.CreditLimit ?? 0m);
            // Null limits count as zero, and the figure is not clamped. For example, 30,000 owed
            // against a combined limit of 100,000 gives "30% utilized", and owing more than the
            // limit gives over 100%.
            var util = limit > 0m ? $"{owed / limit * 100m:0}% utilized" : "no limit set";
            return $"{n} {(n == 1 ? "card" : "cards")} · {Money.Inr0(owed)} owed · {util}";
        }
        var total = rows.Sum(AccountTotal);
        // The percentage appears only when net worth is positive. For example, 250,000 out of
        // 1,000,000 reads "25% of net worth"; otherwise only the count is shown.
        var pct = _netWorthTotal > 0m ? $"{total / _netWorthTotal * 100m:0.#}% of net worth" : "";
        return string.IsNullOrEmpty(pct) ? $"{n} {noun}" : $"{n} {noun} · {pct}";
    }

    /// <summary>"▲ 3.2%" or "▼ 0.4%" against what the equity holdings under it cost.</summary>
    private static string PlPct(decimal invested, decimal current)
    {
        // The cost must be non-zero. For example, a cost of 50,000 and a current value of 48,000
        // give -4, shown as "▼ 4%"; a zero change counts as a gain.
        var pct = (current - invested) / invested * 100m;
        return (pct >= 0m ? "▲ " : "▼ ") + Math.Abs(pct).ToString("0.#") + "%";
    }

    /// <summary>Outstanding against the card's own limit, clamped to the bar; 0 means no limit is set.</summary>
    private static double CardUtilPct(AccountSummary a)
        => a.CreditLimit is > 0 and var limit
            ? Math.Clamp((double)(a.CreditUsed / limit) * 100.0, 0.0, 100.0)
            : 0.0;

    /// <summary>near 40% used, over 75% used: the bar's only two colour states besides default.</summary>
    private static string UtilClass(double pct)
        => pct >= 75.0 ? "bar__fill--over" : pct >= 40.0 ? "bar__fill--near" : "";

    /// <summary>Scales a gap-free run of valuation points into a 100-wide, 26-high SVG points string.</summary>
    private static string SparkPoints(IReadOnlyList<decimal> s)
    {
        // The run needs at least one point, because Min and Max have nothing to work on in an
        // empty list.
        var min = s.Min();
        var range = s.Max() - min;
        var n = s.Count;
        var parts = new string[n];
        for (var i = 0; i < n; i++)
        {
            // Points are spread evenly from x 0 to 100, and a single point sits at x 0.
            var x = n == 1 ? 0.0 : (double)i / (n - 1) * 100.0;
            // The y axis is inverted so larger values sit higher: the minimum maps to 23 and the
            // maximum to 3, and a flat run sits at 13. For example, [10, 20, 30] gives "0,23 50,13
            // 100,3".
            var y = range == 0m ? 13.0 : 23.0 - (double)((s[i] - min) / range) * 20.0;
            // The en-IN culture with "0.#" gives a '.' decimal point, which SVG coordinates need.
            parts[i] = x.ToString("0.#", InrCulture) + "," + y.ToString("0.#", InrCulture);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// N0 rounds to whole units with Indian grouping, and the sign goes before the symbol: -1234567
    /// in INR prints "-₹12,34,567", and null prints a dash.
    /// </summary>
    private static string MoneyOrDash(decimal? value, string currency = "INR")
        => value is null ? "—"
            : (value.Value < 0 ? "-" : "") + Symbol(currency) + Math.Abs(value.Value).ToString("N0", InrCulture);

    /// <summary>
    /// The second half of this sheet repeats many of the earlier selectors. Because later rules win
    /// in the cascade, the flat row layout, column grouping and member tiles defined there replace
    /// the earlier card-grid styling.
    /// </summary>
    private const string Styles = """
        <style>
            .acct-form { margin-bottom: 16px; }
            .acct-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 0.2rem 1rem; margin: 0.4rem 0 1rem; }
            .acct-holderrow { display: flex; gap: 0.4rem; }
            .acct-holderrow select { flex: 1; min-width: 0; }
            .acct-newholder { display: flex; gap: 0.4rem; margin-top: 0.4rem; }
            .acct-newholder input { flex: 1; min-width: 0; }
            .acct-pwnote { color: var(--text-muted); font-size: var(--step-xs); margin: 0.2rem 0 0.5rem; }
            /* Spans the whole auto-fit grid so the note reads as one line under the card fields. */
            .acct-cardnote { grid-column: 1/-1; color: var(--text-muted); font-size: var(--step-xs); margin: 0 0 0.6rem; }
            .acct-pwrow { display: flex; gap: 0.6rem; align-items: center; margin-bottom: 1rem; }
            .acct-pwrow input { flex: 1; min-width: 200px; }
            .acct-pwclear { white-space: nowrap; }
            .acct-actions { display: flex; align-items: center; gap: 0.7rem; flex-wrap: wrap; }
            .acct-error { color: var(--red-600); font-weight: 600; }
            .acct-mini { font-size: var(--step-xs); padding: 5px 10px; }
            .acct-danger { color: var(--red-600); border-color: var(--red-600); }

            /* ---- Group sections: uppercase label + count chip, meta strip, mono total ---- */
            .acct-group { margin-bottom: 26px; }
            .acct-grouphead { display: flex; justify-content: space-between; align-items: flex-end; gap: 16px; margin-bottom: 10px; }
            .acct-grouphead__text { min-width: 0; }
            .acct-grouptitle { display: flex; align-items: center; gap: 8px; }
            .acct-groupstrip { font-size: 11px; color: var(--text-muted); margin-top: 2px; }
            .acct-grouptotal { font-weight: 600; color: var(--text-strong); font-size: var(--step-md); white-space: nowrap; }

            /* ---- Account cards grid: one flat white card per account ---- */
            .acct-cards { display: grid; grid-template-columns: repeat(auto-fill, minmax(250px, 1fr)); gap: 16px; }
            .acct-card { display: flex; flex-direction: column; gap: 10px; transition: background var(--transition); }
            .acct-card:hover { background: var(--surface-2); }

            .acct-card__top { display: flex; align-items: center; gap: 10px; min-width: 0; }
            .acct-card__id { min-width: 0; display: flex; flex-direction: column; gap: 1px; }
            .acct-card__name { font-size: var(--step-md); font-weight: 600; color: var(--text-strong); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
            .acct-card__mask { font-family: var(--font-mono); font-size: var(--step-2xs); color: var(--text-muted); letter-spacing: 0.03em; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }

            .acct-card__figure { display: flex; align-items: baseline; gap: 8px; flex-wrap: wrap; }
            .acct-card__balance { font-weight: 600; font-size: 1.15rem; color: var(--text-strong); line-height: 1.2; }
            .acct-card__delta { font-size: 11px; font-weight: 600; }
            .acct-card__word { font-size: 11px; color: var(--text-muted); }
            .acct-card__sub { font-size: var(--step-2xs); color: var(--text-tertiary); font-weight: 500; }
            .acct-card__unvested { display: block; margin-top: 4px; padding: 5px 8px; border-radius: var(--radius-xs); background: var(--gold-tint);
                                   color: var(--gold-text); font-size: var(--step-2xs); text-decoration: none; line-height: 1.45; }
            .acct-card__unvested b { font-weight: 700; }

            .acct-card__barrow { display: flex; align-items: center; gap: 8px; }
            .acct-card__barrow .bar { flex: 1; }
            .acct-card__pct { font-size: 11px; color: var(--text-muted); min-width: 2.2rem; text-align: right; }

            .acct-spark { width: 100%; height: 26px; display: block; }
            .acct-spark polyline { fill: none; stroke: var(--brand-500); stroke-width: 2; vector-effect: non-scaling-stroke; }

            .acct-card__meta { font-size: 11px; color: var(--text-muted); }
            .acct-card__actions { display: flex; gap: 6px; flex-wrap: wrap; margin-top: auto; padding-top: 10px; border-top: 1px solid var(--divider); }

            /* ---- Household members: avatar rows in the shared card language ---- */
            .acct-members { margin-bottom: 16px; }
            .acct-memberlist { display: flex; flex-direction: column; margin-top: 8px; }
            .acct-member { display: flex; align-items: center; gap: 10px; padding: 9px 0; transition: background var(--transition); }
            .acct-member + .acct-member { border-top: 1px solid var(--divider); }
            .acct-avatar {
                display: inline-flex; align-items: center; justify-content: center; flex-shrink: 0;
                width: 30px; height: 30px; border-radius: 50%;
                background: var(--brand-900); color: var(--on-brand); font-size: 11px; font-weight: 700;
            }
            .acct-memberbody { display: flex; flex-direction: column; min-width: 0; }
            .acct-membername { font-size: var(--step-md); font-weight: 600; color: var(--text-strong); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
            .acct-memberrole { font-size: 11px; color: var(--text-muted); }
            .acct-memberlinked b { display:block; text-align:right; font-size:var(--step-sm); color:var(--text-strong); }
            .acct-memberlinked { margin-left: auto; font-size: var(--step-xs); color: var(--text-tertiary); white-space: nowrap; }

            @media (max-width: 760px) {
                .acct-cards { grid-template-columns: 1fr; }
                .acct-grouphead { align-items: baseline; }
                /* Touch targets ≥44px on phones. */
                .acct-card__actions .btn { min-height: 44px; flex: 1; justify-content: center; }
                .acct-holderrow .btn, .acct-newholder .btn, .acct-pwclear { min-height: 44px; }
                .acct-member { min-height: 44px; }
            }
            /* ---- The list: a card per purpose, a slim row per account ---- */
            /* Columns, not a grid: a short group sits straight under the one above, leaving no hole beside a long one. */
            .acct-groups { columns:3 400px; column-gap:16px; }
            /* The gap is the cell's padding, not a margin: a margin is carried to the top of the next column. */
            .acct-groupcell { break-inside:avoid; padding-bottom:16px; }
            .acct-group { margin:0; padding:14px 16px 6px; }
            .acct-grouphead { align-items:center; margin-bottom:4px; }
            .acct-cards { display:flex; flex-direction:column; gap:0; }
            .acct-card { display:grid; grid-template-columns:auto minmax(0, 1fr) auto auto; align-items:center; gap:12px; padding:9px 0; border-top:1px solid var(--divider); background:none; }
            .acct-card:hover { background:none; }
            .acct-card__id { display:flex; flex-direction:column; gap:2px; min-width:0; }
            .acct-card__name { font-size:var(--step-sm); font-weight:700; color:var(--text-strong); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .acct-card__meta, .acct-card__sub { font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .acct-card__barrow { display:flex; align-items:center; gap:8px; margin-top:3px; }
            .acct-card__barrow .bar { flex:0 1 110px; height:5px; }
            .acct-card__pct { font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; }
            .acct-card__unvested { align-self:flex-start; max-width:100%; margin-top:2px; padding:1px 7px; border-radius:6px; font-size:var(--step-2xs); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .acct-card__figure { display:flex; flex-direction:column; align-items:flex-end; gap:1px; }
            .acct-card__balance { font-size:var(--step-sm); font-weight:700; color:var(--text-strong); white-space:nowrap; }
            .acct-card__word, .acct-card__delta { font-size:var(--step-2xs); }
            .acct-card__word { color:var(--text-muted); }
            .acct-card__actions { display:flex; align-items:center; gap:2px; margin:0; padding:0; border:0; flex-wrap:nowrap; }
            .acct-icon { display:inline-grid; place-items:center; width:28px; height:28px; border:0; border-radius:8px; background:none; color:var(--text-tertiary); cursor:pointer; text-decoration:none; }
            .acct-icon:hover { background:var(--hover-rail); color:var(--text-strong); }
            .acct-icon--remove:hover { background:var(--red-tint); color:var(--red-600); }
            /* One tile per member across the card's width, so a wide window is not one short line and a gap. */
            .acct-memberlist { display:grid; grid-template-columns:repeat(auto-fit, minmax(230px, 1fr)); gap:10px; margin-top:10px; }
            .acct-member { padding:10px 12px; gap:10px; border:1px solid var(--border); border-radius:var(--radius-sm); background:var(--surface-2); }
            .acct-member + .acct-member { border-top:0; }
            @media (max-width:760px) {
                .acct-card { grid-template-columns:auto minmax(0, 1fr) auto; column-gap:10px; }
                .acct-card__actions { grid-column:3; grid-row:2; justify-content:flex-end; }
                .acct-card__figure { grid-column:3; grid-row:1; }
                .acct-card__id { grid-row:1 / span 2; grid-column:2; align-self:start; }
                .tile--sm { grid-row:1 / span 2; align-self:start; }
                .acct-card__actions .btn { min-height:36px; flex:none; }
                .acct-card__unvested, .acct-card__meta { white-space:normal; }
            }
            @media (pointer: coarse) { .acct-icon { width:40px; height:40px; } }
        </style>
        """;
}
