/*
 * Loads the household's bills summary once, on initialisation, and draws it as a card.
 * OnInitializedAsync awaits LoadAsync, which asks GetBillsAsync for the session's HouseholdId and
 * stores the result in _bills. Until that finishes, and whenever the summary reports IsEmpty, only
 * the style block is rendered. The header shows the month, three totals and a RingGauge. Two
 * optional sections follow, rendering each upcoming and each paid bill through BillRow, which
 * picks a linked glyph and formats the day with Ordinal.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.ScheduledTransactions;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The Dashboard's monthly-bills card: a paid-progress ring on the left, the upcoming rows, then the
/// paid ones. Hides itself entirely when there are no scheduled bills — e.g. a household that simply
/// doesn't use the feature.
/// </summary>
public class UpcomingBills : ComponentBase
{
    /// <summary>
    /// Null until LoadAsync returns; the render treats null the same way as an empty summary and
    /// draws no card.
    /// </summary>
    private BillsSummary? _bills;

    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Inject]
    private AppSession Session { get; set; } = default!;

    [Inject]
    private IScheduledTransactionService Schedules { get; set; } = default!;

    /// <summary>
    /// Read from the local clock on every access, so overdue checks follow the date at render time
    /// rather than at load time.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (_bills is not null && !_bills.IsEmpty) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card bills");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bills__head");
        builder.OpenElement(4, "div");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card__label");
        // Short month name and four-digit year, taken from the summary's Month.
        builder.AddContent(7, _bills.Month.ToString("MMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n                ");
        builder.AddMarkupContent(9, "<p class=\"bills__eyebrow\">Upcoming</p>\r\n                ");
        builder.OpenElement(10, "p");
        // The colour signals what is left to pay: any positive upcoming total gets loss, and zero
        // or less gets gain. The ring colour below uses the same test.
        builder.AddAttribute(11, "class", "bills__big num " + ( _bills.UpcomingTotal > 0 ? "loss" : "gain" ));
        builder.AddContent(12, Money.Inr0(_bills.UpcomingTotal));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n                ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "bills__split");
        builder.OpenElement(16, "div");
        builder.AddMarkupContent(17, "<p class=\"bills__eyebrow\">Paid</p>\r\n                        ");
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "bills__small num");
        builder.AddContent(20, Money.Inr0(_bills.PaidTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n                    ");
        builder.OpenElement(22, "div");
        builder.AddMarkupContent(23, "<p class=\"bills__eyebrow\">Total</p>\r\n                        ");
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "bills__small num");
        builder.AddContent(26, Money.Inr0(_bills.Total));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");
        builder.OpenComponent<RingGauge>(28);
        // PaidProgress is scaled by 100 for the gauge, so a progress of 0.4 becomes Percent 40.
        builder.AddComponentParameter(29, "Percent", _bills.PaidProgress * 100d);
        builder.AddComponentParameter(30, "Color", _bills.UpcomingTotal > 0 ? "var(--loss)" : "var(--gain)");
        builder.AddComponentParameter(31, "Caption", "paid");
        builder.CloseComponent();
        builder.CloseElement();
        // Each section and its heading appear only when its list has rows, so a month with
        // everything paid shows no Upcoming section.
        if (_bills.Upcoming.Count > 0) {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "bills__section");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "bills__sechead");
        builder.AddMarkupContent(36, "<span class=\"card__label\">Upcoming</span>\r\n                    ");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "num loss");
        builder.AddContent(39, Money.Inr0(_bills.UpcomingTotal));
        builder.CloseElement();
        builder.CloseElement();
        foreach (ScheduledTransactionDto bill in _bills.Upcoming)
        { builder.AddContent(40, BillRow(bill, due: true)); }
        builder.CloseElement();
        }
        if (_bills.Paid.Count > 0) {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "bills__section");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "bills__sechead");
        builder.AddMarkupContent(45, "<span class=\"card__label\">Paid</span>\r\n                    ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "num");
        builder.AddContent(48, Money.Inr0(_bills.PaidTotal));
        builder.CloseElement();
        builder.CloseElement();
        foreach (ScheduledTransactionDto bill in _bills.Paid)
        { builder.AddContent(49, BillRow(bill, due: false)); }
        builder.CloseElement();
        }
        builder.CloseElement();
        }

        // The style block is added whether or not the card renders.
        builder.AddMarkupContent(50, "<style>\r\n    .bills { margin-bottom:1.2rem; }\r\n    .bills__head { display:flex; justify-content:space-between; align-items:flex-start; gap:1rem; }\r\n    .bills__eyebrow { text-transform:uppercase; letter-spacing:0.08em; font-size:var(--step-xs);\r\n        font-weight:700; color:var(--text-muted); margin:0.5rem 0 0.15rem; }\r\n    .bills__big { font-size:var(--step-xl); font-weight:800; margin:0; }\r\n    .bills__small { font-size:var(--step-md); font-weight:700; color:var(--text-strong); margin:0; }\r\n    .bills__split { display:flex; gap:2rem; }\r\n\r\n    .bills__section { margin-top:1.4rem; }\r\n    .bills__sechead { display:flex; justify-content:space-between; align-items:center; margin-bottom:0.5rem;\r\n        font-weight:700; font-size:var(--step-sm); }\r\n    .bill { display:flex; align-items:center; gap:0.75rem; padding:0.62rem 0; border-top:1px solid var(--border); }\r\n    .bill__day { width:2.4rem; flex-shrink:0; color:var(--text-muted); font-size:var(--step-xs); font-weight:700; }\r\n    .bill__glyph { display:grid; place-items:center; width:2.1rem; height:2.1rem; border-radius:9px;\r\n        background:color-mix(in srgb, currentColor 15%, transparent); flex-shrink:0; }\r\n    .bill__name { flex:1; min-width:0; color:var(--text-strong); font-weight:600; font-size:var(--step-sm);\r\n        overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n    .bill__sub { color:var(--text-muted); font-weight:400; }\r\n    .bill__amt { font-weight:700; font-size:var(--step-sm); flex-shrink:0; }\r\n    .bill--paid .bill__name, .bill--paid .bill__amt { color:var(--text-muted); }\r\n    .bill__late { color:var(--loss); font-size:var(--step-xs); font-weight:700; }\r\n\r\n    @media (max-width:640px) {\r\n        .bills__head { align-items:center; }\r\n        .bills__head .rgauge { width:76px !important; height:76px !important; flex-shrink:0; }\r\n        .bills__split { gap:1.4rem; }\r\n    }\r\n</style>");
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance; nothing else in this class reloads _bills.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Assigning _bills after the await lets the framework render the loaded data once
        // initialisation completes.
        _bills = await Schedules.GetBillsAsync(Session.HouseholdId, null, default);
    }

    /// <summary>
    /// Returns a fragment instead of writing rows directly, so both sections reuse one row layout;
    /// each call captures its own bill and due flag.
    /// </summary>
    private RenderFragment BillRow(ScheduledTransactionDto bill, bool due) => rowBuilder =>
    {
        rowBuilder.OpenElement(51, "div");
        rowBuilder.AddAttribute(52, "class", "bill " + ( due ? "" : "bill--paid" ));
        rowBuilder.OpenElement(53, "span");
        rowBuilder.AddAttribute(54, "class", "bill__day");
        rowBuilder.AddContent(55, Ordinal(bill.DueDate.Day));
        rowBuilder.CloseElement();
        // The glyph links to the first linked record found, checked in the order insurance policy,
        // loan, property. Only when all three are null does it fall back to a plain category
        // glyph. For example, a bill with both a loan id and a property id links to loans/ plus
        // the loan id.
        if (bill.InsurancePolicyId is { } policyId) {
        rowBuilder.OpenElement(56, "a");
        rowBuilder.AddAttribute(57, "class", "bill__glyph");
        rowBuilder.AddAttribute(58, "href", "insurance/" + policyId);
        rowBuilder.AddAttribute(59, "title", "Open the policy");
        rowBuilder.AddAttribute(60, "style", "color:var(--brand-500)");
        rowBuilder.OpenComponent<Icon>(61);
        rowBuilder.AddComponentParameter(62, "Name", "shield");
        rowBuilder.AddComponentParameter(63, "Size", 16d);
        rowBuilder.CloseComponent();
        rowBuilder.CloseElement();
        }
        else if (bill.LoanId is { } loanId) {
        rowBuilder.OpenElement(64, "a");
        rowBuilder.AddAttribute(65, "class", "bill__glyph bill__glyph--loan");
        // A relative href, so it resolves against the document's base URI.
        rowBuilder.AddAttribute(66, "href", "loans/" + loanId);
        rowBuilder.AddAttribute(67, "title", "Open the loan");
        rowBuilder.AddAttribute(68, "style", "color:var(--brand-500)");
        rowBuilder.OpenComponent<Icon>(69);
        rowBuilder.AddComponentParameter(70, "Name", "landmark");
        rowBuilder.AddComponentParameter(71, "Size", 16d);
        rowBuilder.CloseComponent();
        rowBuilder.CloseElement();
        }
        else if (bill.PropertyId is { } propertyId) {
        rowBuilder.OpenElement(72, "a");
        rowBuilder.AddAttribute(73, "class", "bill__glyph bill__glyph--property");
        rowBuilder.AddAttribute(74, "href", "assets/property/" + propertyId);
        rowBuilder.AddAttribute(75, "title", "Open the property");
        rowBuilder.AddAttribute(76, "style", "color:var(--brand-500)");
        rowBuilder.OpenComponent<Icon>(77);
        rowBuilder.AddComponentParameter(78, "Name", "home");
        rowBuilder.AddComponentParameter(79, "Size", 16d);
        rowBuilder.CloseComponent();
        rowBuilder.CloseElement();
        }
        else {
        // Uses the category name when there is one and the description otherwise, for both the
        // colour and the icon choice, so an uncategorised bill still gets a consistent tint.
        var label = bill.CategoryName ?? bill.Description;
        rowBuilder.OpenElement(80, "span");
        rowBuilder.AddAttribute(81, "class", "bill__glyph");
        rowBuilder.AddAttribute(82, "style", "color:" + Palette.ForCategory(label));
        rowBuilder.OpenComponent<Icon>(83);
        rowBuilder.AddComponentParameter(84, "Name", Display.CategoryIcon(bill.CategoryIconKey, label));
        rowBuilder.AddComponentParameter(85, "Size", 16d);
        rowBuilder.CloseComponent();
        rowBuilder.CloseElement();
        }
        rowBuilder.OpenElement(86, "span");
        rowBuilder.AddAttribute(87, "class", "bill__name");
        rowBuilder.AddContent(88, bill.Description);
        // The category is a muted suffix inside the name span, so it is truncated together with
        // the name.
        if (bill.CategoryName is { } category) {
        rowBuilder.OpenElement(89, "span");
        rowBuilder.AddAttribute(90, "class", "bill__sub");
        rowBuilder.AddContent(91, category);
        rowBuilder.CloseElement();
        }
        // Only due rows are tested, and IsOverdue is given today's date from Today.
        if (due && bill.IsOverdue(Today)) {
        rowBuilder.AddMarkupContent(92, "<span class=\"bill__late\"> · overdue</span>");
        }
        rowBuilder.CloseElement();
        rowBuilder.AddMarkupContent(93, "\r\n        ");
        rowBuilder.OpenElement(94, "span");
        rowBuilder.AddAttribute(95, "class", "bill__amt num " + ( due ? "loss" : "" ));
        // Math.Abs shows the size of the bill whatever its sign: amounts of -1500 and 1500 both
        // pass 1500 to Money.Inr0.
        rowBuilder.AddContent(96, Money.Inr0(Math.Abs(bill.Amount)));
        rowBuilder.CloseElement();
        rowBuilder.CloseElement();
    };

    private static string Ordinal(int day)
    {
        // 11, 12 and 13 take th even though they end in 1, 2 and 3; other days go by their last
        // digit. Examples: 1 gives 1st, 12 gives 12th, 22 gives 22nd, 23 gives 23rd, 30 gives
        // 30th.
        var suffix = day is >= 11 and <= 13
            ? "th"
            : (day % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        return day.ToString() + suffix;
    }
}
