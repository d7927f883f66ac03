/*
 * Shows one loan and lets the user change it, building the Blazor render tree by hand instead of
 * from markup. The route's Id leads to LoadAsync, which fetches a LoanDetail for the session's
 * household into _detail. Until that arrives BuildRenderTree shows only a loading line; after that
 * it draws the header, fact cards and notes, then the body of whichever tab _tab names. Each
 * change (edit, terms, disbursement, prepayment, rate change, repayment, paying a bill, undoing an
 * event) calls a loan or scheduled-transaction service and, on success, calls LoadAsync again, so
 * the page shows the recomputed figures. The four record forms live in nullable fields: a non-null
 * form makes its modal render, and setting the field back to null closes it.
 */
namespace TeldaRex.App.Components.Pages;

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Loans;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

/// <summary>The detail page for one loan: its figures, the amortisation chart and schedule, the
/// bills it raises, the three ways to change the loan, its events, documents and an edit of its terms.</summary>
[Route("/loans/{Id:guid}")]
public class LoanPage : ComponentBase
{
    /// <summary>
    /// Blazor can keep this component instance when the user moves from one loan URL to another and
    /// only assign a new Id. That is why OnParametersSetAsync compares the Id with _loadedId
    /// instead of loading once on initialisation.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// The framework sets injected properties before any lifecycle method runs. The null!
    /// initialisers only quiet nullable warnings and are never read as null.
    /// </summary>
    [Inject] private ILoanService Loans { get; set; } = null!;
    [Inject] private IScheduledTransactionService Scheduled { get; set; } = null!;
    /// <summary>
    /// Session.HouseholdId is passed first to every service call on this page, so all reads and
    /// writes apply to the current household.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private Toasts Toasts { get; set; } = null!;
    [Inject] private AssistantFlow Assistant { get; set; } = null!;

    /// <summary>
    /// Number of schedule rows on one page of the Schedule tab. The Earlier and Later buttons move
    /// _scheduleFrom by this amount, for example from 7 to 43 and back.
    /// </summary>
    private const int SchedulePageSize = 36;
    /// <summary>
    /// Each entry is matched by plain string comparison against _tab and against the switch cases
    /// in BuildRenderTree. A tab name that has no case draws a pill but no body.
    /// </summary>
    private static readonly string[] Tabs = ["Overview", "Schedule", "Terms", "Disbursements", "Events", "Documents"];
    /// <summary>
    /// Starts on Overview. Neither LoadAsync nor an Id change resets it.
    /// </summary>
    private string _tab = "Overview";
    private LoanDetail? _detail;
    /// <summary>
    /// _editing shows the edit modal. _busy is true while PayBillAsync, SaveAsync or one of the
    /// record saves is awaiting its service call. It disables Mark paid and the Record buttons and
    /// is passed to LoanForm as Busy.
    /// </summary>
    private bool _editing, _busy;
    /// <summary>
    /// Zero-based index of the first schedule row shown. LoadAsync places it a little before the
    /// current period, and the schedule navigation buttons move it afterwards.
    /// </summary>
    private int _scheduleFrom;
    /// <summary>
    /// Message from the last failed record save. RenderError shows it inside whichever record modal
    /// is open, and it is cleared at the start of the next record save.
    /// </summary>
    private string? _error;
    /// <summary>
    /// When one of these is non-null, its modal is rendered and its Save method has input to send.
    /// Each open button assigns a new instance, so earlier entries are not kept.
    /// </summary>
    private DisbForm? _disbForm;
    private PrepayForm? _prepayForm;
    private RateForm? _rateForm;
    private RepayForm? _repayForm;

    /// <summary>
    /// Read again on every access from the machine's local date. It is used both to fetch the
    /// detail and to find the current schedule period.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The Id whose detail was last requested. It is null before the first load.
    /// </summary>
    private Guid? _loadedId;

    /// <summary>
    /// Blazor calls this after the first set of parameters and again whenever the parent
    /// re-renders. The guard means a re-render with the same Id does no fetch, while a new Id loads
    /// its loan. _loadedId is set before the await, so a second call that arrives during that load
    /// also returns early.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        if (_loadedId == Id) { return Task.CompletedTask; }
        _loadedId = Id;
        return LoadAsync();
    }

    /// <summary>
    /// Marks a pending bill as done through the scheduled-transaction service, then reloads so the
    /// schedule and facts take in the posting. Errors are shown as a toast rather than in _error
    /// because no modal is open. The finally clears _busy whether the call succeeded or threw.
    /// </summary>
    private async Task PayBillAsync(LoanBillView bill)
    {
        _busy = true;
        try
        {
            await Scheduled.MarkDonePostingAsync(Session.HouseholdId, bill.Id);
            await LoadAsync();
            Toasts.Show("Instalment recorded");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Fetches the loan as of Today. It tells the assistant which loan page is open, and sends the
    /// user back to the loans list when the service returns null. It then chooses the first
    /// schedule row to show.
    /// </summary>
    private async Task LoadAsync()
    {
        _detail = await Loans.GetAsync(Session.HouseholdId, Id, Today);
        if (_detail is not null)
        {
            // This runs only for a loaded loan, so the assistant is never given an empty or stale
            // name for a loan that was not found.
            Assistant.SetPage(new TeldaRex.Application.Assistant.PageContext("Loan", Detail: _detail.Summary.Name));
        }
        // On null the method returns before reading Schedule. The page keeps showing the loading
        // line until the navigation takes effect.
        if (_detail is null) { Nav.NavigateTo("loans"); return; }
        // FindIndex gives the first period that ends on or after today, or -1 when every period
        // has ended. Example: if period 10 is current, _scheduleFrom becomes 7, so the table opens
        // with three past rows above it. If period 2 is current, Max turns 2 - 3 into 0. If the
        // result is -1, the table starts at the first row.
        var current = _detail.Schedule.Periods.ToList().FindIndex(p => p.To >= Today);
        _scheduleFrom = current < 0 ? 0 : Math.Max(0, current - 3);
    }

    /// <summary>
    /// Called by LoanForm's OnSave. The modal is closed only after UpdateAsync succeeds. On failure
    /// _editing stays true and the message appears as a toast, so the user's entries in the form
    /// remain.
    /// </summary>
    private async Task SaveAsync(LoanInput input)
    {
        _busy = true;
        try
        {
            await Loans.UpdateAsync(Session.HouseholdId, Id, input);
            _editing = false;
            await LoadAsync();
            Toasts.Show("Loan saved");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Called by LoanTermsForm on the Terms tab. Reloading afterwards lets the schedule and facts
    /// reflect the new terms.
    /// </summary>
    private async Task SaveTermsAsync(LoanTermsInput terms)
    {
        await Loans.SetTermsAsync(Session.HouseholdId, Id, terms);
        await LoadAsync();
    }

    // --- disbursements -------------------------------------------------------------------

    private async Task SaveDisbursementAsync()
    {
        // The pattern both checks that a form is open and copies it into f, so the rest of the
        // method works with one instance even if the field changes while the await is pending.
        if (_disbForm is not { } f) { return; }
        _busy = true;
        _error = null;
        try
        {
            // The DateTime from the date input becomes a DateOnly. An empty DemandId, which is the
            // "Not against a demand" option, fails Guid.TryParse and gives a null demand, and the
            // boolean after it is true exactly in that case. A blank note is sent as null, and the
            // event is recorded as Actual.
            var result = await Loans.RecordDisbursementAsync(Session.HouseholdId, Id, new DisbursementInput(
                DateOnly.FromDateTime(f.Date), f.Amount,
                Guid.TryParse(f.DemandId, out var did) ? did : null, string.IsNullOrEmpty(f.DemandId),
                string.IsNullOrWhiteSpace(f.Note) ? null : f.Note, LoanEventStatus.Actual));
            // The form is cleared before the reload, so the re-render after a success closes the
            // modal. If the call throws, this line is skipped and the modal stays open with
            // _error.
            _disbForm = null;
            await LoadAsync();
            // When the service returns a warning, it replaces the normal confirmation text.
            Toasts.Show(result.Warning ?? "Disbursement recorded");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    // --- prepayments ---------------------------------------------------------------------

    private async Task SavePrepaymentAsync()
    {
        if (_prepayForm is not { } f) { return; }
        _busy = true;
        _error = null;
        try
        {
            // Sends date, amount, the chosen reduce mode and charges. The modal only allows the
            // save when Amount is positive.
            await Loans.RecordPrepaymentAsync(Session.HouseholdId, Id, new PrepaymentInput(
                DateOnly.FromDateTime(f.Date), f.Amount, f.Mode, f.Charges, null), CancellationToken.None);
            _prepayForm = null;
            await LoadAsync();
            Toasts.Show("Prepayment recorded");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// The rate form keeps its mode as a string because the select has an empty option. "" fails
    /// Enum.TryParse and is sent as null, which is the value the "Loan's default" option sends. The
    /// other two options are sent as their RateResetMode values.
    /// </summary>
    private async Task SaveRateAsync()
    {
        if (_rateForm is not { } f) { return; }
        _busy = true;
        _error = null;
        try
        {
            await Loans.RecordRateChangeAsync(Session.HouseholdId, Id, new RateChangeInput(
                DateOnly.FromDateTime(f.Date), f.Rate,
                Enum.TryParse<RateResetMode>(f.Mode, out var mode) ? mode : null, null));
            _rateForm = null;
            await LoadAsync();
            Toasts.Show("Rate change recorded");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Records an instalment paid outside any bill, with the note sent as typed, including an empty
    /// string.
    /// </summary>
    private async Task SaveRepaymentAsync()
    {
        if (_repayForm is not { } f) { return; }
        _busy = true;
        _error = null;
        try
        {
            await Loans.RecordRepaymentAsync(Session.HouseholdId, Id,
                DateOnly.FromDateTime(f.Date), f.Amount, f.Note);
            _repayForm = null;
            await LoadAsync();
            Toasts.Show("Instalment recorded");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Removes one event, either a disbursement row or an entry in the Events table, and reloads so
    /// the schedule is recomputed without it. The toast reports either "Undone" or the error
    /// message. _busy is not set here.
    /// </summary>
    private async Task RemoveEventAsync(LoanEventView e)
    {
        try
        {
            await Loans.RemoveEventAsync(Session.HouseholdId, e.Id);
            await LoadAsync();
            Toasts.Show("Undone");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    // --- rendering -----------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that rise through each method, so the diffing
        // matches frames across renders. Helper methods wrap their output in a region, which lets
        // them count from 0 without clashing with these numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reveal lp");
        // _detail is null both before the first load finishes and after a lookup that found no
        // loan.
        if (_detail is not { } detail)
        {
            builder.AddMarkupContent(2, "<p class=\"empty\">Loading…</p>");
        }
        else
        {
            var summary = detail.Summary;
            RenderHeader(builder, detail, summary);
            RenderEditModal(builder, detail);
            RenderProperty(builder, summary);
            RenderFacts(builder, summary);
            RenderNotes(builder, summary);
            RenderTabs(builder);
            // Only one tab body is added to the tree at a time. Switching tabs discards the
            // previous body's elements and child components, along with any state kept inside
            // them.
            switch (_tab)
            {
                case "Overview": RenderOverview(builder, detail); break;
                case "Schedule": RenderSchedule(builder, detail); break;
                case "Terms": RenderTerms(builder, detail); break;
                case "Disbursements": RenderDisbursements(builder, detail, summary); break;
                case "Events": RenderEvents(builder, detail); break;
                case "Documents": RenderDocuments(builder); break;
            }
        }
        builder.CloseElement();
        // The style block is added after the root div closes, with a sequence number above every
        // other one used in this method.
        builder.AddMarkupContent(561, Styles);
    }

    /// <summary>
    /// Builds the breadcrumb line, the name and a one-line summary. Example: a rate of 8.50 printed
    /// with "0.##" shows as 8.5, and 9 shows as 9, followed by "% over " and the tenure from the
    /// loan's input. The lender and property parts are added only when present.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder b, LoanDetail detail, LoanSummary s)
    {
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "page-head");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "page-head__text");
        b.OpenElement(7, "p");
        b.AddAttribute(8, "class", "eyebrow");
        b.AddMarkupContent(9, "<a href=\"loans\" class=\"link\">Loans</a> · ");
        b.AddContent(10, Display.LoanKindLabel(s.Kind));
        b.AddContent(11, s.Lender is { } lender ? " · " + lender : "");
        b.CloseElement();
        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "page-title lp-title");
        b.AddContent(15, s.Name);
        b.CloseElement();
        b.OpenElement(17, "p");
        b.AddAttribute(18, "class", "page-sub");
        b.AddContent(19, Money.Compact(s.Sanctioned));
        b.AddContent(20, " sanctioned at ");
        b.AddContent(21, s.RatePercent.ToString("0.##"));
        b.AddContent(22, "% over ");
        b.AddContent(23, detail.Input.TenureMonths);
        b.AddContent(24, " months");
        b.AddContent(25, s.PropertyName is { } property ? " for " + property : "");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(26, "<div class=\"page-head__spacer\"></div>");
        b.OpenElement(27, "span");
        // A closed loan gets the good chip, a live one gets the info chip, and any other status
        // gets the plain chip.
        b.AddAttribute(28, "class", "chip lp-status " + (s.Status == LoanStatus.Closed ? "chip--good" : s.IsLive ? "chip--info" : ""));
        b.AddContent(29, Display.LoanStatusLabel(s.Status));
        b.CloseElement();
        b.OpenElement(31, "button");
        b.AddAttribute(32, "class", "btn lp-edit");
        // Only opens the edit modal. Creating the callback with this as receiver makes the
        // component re-render after the handler runs.
        b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing = true; }));
        b.AddContent(34, "Edit");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders only while _editing is true. LoanForm receives the current input to edit. Both the
    /// modal's close and the form's cancel just clear _editing and discard what was typed, while
    /// save goes through SaveAsync.
    /// </summary>
    private void RenderEditModal(RenderTreeBuilder b, LoanDetail detail)
    {
        if (!_editing) { return; }
        RenderModal(b, 35, "Edit loan", null, "900px", () => { _editing = false; }, body =>
        {
            body.OpenComponent<LoanForm>(40);
            body.AddComponentParameter(41, "Existing", detail.Input);
            body.AddComponentParameter(42, "Busy", _busy);
            body.AddComponentParameter(43, "OnSave", EventCallback.Factory.Create<LoanInput>(this, SaveAsync));
            body.AddComponentParameter(44, "OnCancel", EventCallback.Factory.Create(this, () => { _editing = false; }));
            body.CloseComponent();
        });
    }

    /// <summary>
    /// Draws nothing when the loan has no linked property. Otherwise the whole card is a link to
    /// that property's asset page.
    /// </summary>
    private void RenderProperty(RenderTreeBuilder b, LoanSummary s)
    {
        if (s.PropertyId is not { } propertyId) { return; }
        b.OpenElement(45, "a");
        b.AddAttribute(46, "class", "card lp-property");
        b.AddAttribute(47, "href", "assets/property/" + propertyId);
        b.OpenElement(48, "span");
        b.AddAttribute(49, "class", "lp-property__icon");
        RenderIcon(b, 50, "home", 16);
        b.CloseElement();
        b.OpenElement(54, "span");
        b.AddAttribute(55, "class", "lp-property__text");
        b.OpenElement(56, "b");
        b.AddContent(57, s.PropertyName);
        b.CloseElement();
        b.AddMarkupContent(58, "<span>the property this loan finances · open it</span>");
        b.CloseElement();
        RenderIcon(b, 60, "external-link", 14);
        b.CloseElement();
    }

    /// <summary>
    /// Builds four cards: outstanding with repaid and released shares, the next instalment,
    /// interest paid in total and in this financial year, and the projected payoff date.
    /// </summary>
    private void RenderFacts(RenderTreeBuilder b, LoanSummary s)
    {
        b.OpenElement(63, "div");
        b.AddAttribute(64, "class", "lp-facts");

        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "card lp-fact lp-fact--main");
        b.AddMarkupContent(67, "<span class=\"section-label\">Outstanding</span>");
        b.OpenElement(68, "div");
        b.AddAttribute(69, "class", "lp-fact__fig num");
        b.AddContent(70, Money.Compact(s.Outstanding));
        b.CloseElement();
        b.OpenElement(71, "span");
        b.AddAttribute(72, "class", "lp-fact__meta");
        b.AddContent(73, s.PercentRepaid.ToString("0"));
        b.AddMarkupContent(74, "% repaid · ");
        b.AddContent(75, Money.Compact(s.Disbursed));
        b.AddContent(76, " of ");
        b.AddContent(77, Money.Compact(s.Sanctioned));
        b.AddContent(78, " released");
        b.CloseElement();
        b.CloseElement();

        var next = s.Next;
        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "card lp-fact");
        b.AddMarkupContent(82, "<span class=\"section-label\">Next instalment</span>");
        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "lp-fact__fig num");
        b.AddContent(85, next is not null ? Money.Compact(next.Amount) : "—");
        b.CloseElement();
        b.OpenElement(86, "span");
        b.AddAttribute(87, "class", "lp-fact__meta");
        // With no next instalment, a closed loan says "closed" and any other says "nothing
        // released yet". Otherwise it names the phase (Pre-EMI or EMI) and the due date.
        b.AddContent(88, next is null
            ? (s.Status == LoanStatus.Closed ? "closed" : "nothing released yet")
            : $"{(next.Phase == RepaymentPhase.PreEmi ? "Pre-EMI" : "EMI")} on {next.DueDate:d MMM yyyy}");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "card lp-fact");
        b.AddMarkupContent(92, "<span class=\"section-label\">Interest paid</span>");
        b.OpenElement(93, "div");
        b.AddAttribute(94, "class", "lp-fact__fig num");
        b.AddContent(95, Money.Compact(s.InterestPaid));
        b.CloseElement();
        b.OpenElement(96, "span");
        b.AddAttribute(97, "class", "lp-fact__meta");
        b.AddContent(98, Money.Compact(s.InterestThisYear));
        b.AddContent(99, " this financial year");
        b.CloseElement();
        b.CloseElement();

        // "was …" is shown only when both closure dates exist and differ. Example: original Mar
        // 2045 and projected Nov 2041 give "was Mar 2045 · 150 months left" (months as the summary
        // reports them), under a main figure of Nov 2041. If the dates are equal or one is
        // missing, only the month count is shown.
        var monthsLeft = s.OriginalClosure is { } original && s.ProjectedClosure is { } projected && original != projected
            ? $"was {original:MMM yyyy} · {s.MonthsRemaining} months left"
            : $"{s.MonthsRemaining} months left";
        b.OpenElement(101, "div");
        b.AddAttribute(102, "class", "card lp-fact");
        b.AddMarkupContent(103, "<span class=\"section-label\">Pays off</span>");
        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "lp-fact__fig num");
        b.AddContent(106, s.ProjectedClosure?.ToString("MMM yyyy") ?? "—");
        b.CloseElement();
        b.OpenElement(107, "span");
        b.AddAttribute(108, "class", "lp-fact__meta");
        b.AddContent(109, monthsLeft);
        // The prepayment saving appears only when it is above zero.
        b.AddContent(110, s.InterestSaved > 0 ? " · " + Money.Compact(s.InterestSaved) + " saved by prepaying" : "");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderNotes(RenderTreeBuilder b, LoanSummary s)
    {
        // Nothing is added, not even the wrapper, when there are no notes.
        if (s.Notes.Count == 0) { return; }
        b.OpenElement(111, "div");
        b.AddAttribute(112, "class", "lp-notes");
        foreach (var note in s.Notes)
        {
            b.OpenElement(113, "p");
            RenderIcon(b, 114, "info", 13);
            // The same sequence numbers are reused on every loop iteration. This is the normal
            // Blazor rule for repeated content from a single source position.
            b.AddContent(117, " ");
            b.AddContent(118, note);
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The two data- attributes are added without values, so they appear as bare attributes on the
    /// tab strip.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder b)
    {
        b.OpenElement(119, "div");
        b.AddAttribute(120, "class", "pill-tabs lp-tabs");
        b.AddAttribute(121, "data-roving");
        b.AddAttribute(122, "data-swipe-tabs");
        foreach (var tab in Tabs)
        {
            b.OpenElement(123, "button");
            b.AddAttribute(124, "class", "pill-tab " + (_tab == tab ? "active" : ""));
            // The lambda captures this iteration's tab, because foreach gives each pass its own
            // variable. Clicking sets _tab, and the re-render that follows draws the chosen body.
            b.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = tab; }));
            b.AddContent(126, tab);
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Shows the amortisation chart over all periods with today marked, then up to six instalment
    /// bills.
    /// </summary>
    private void RenderOverview(RenderTreeBuilder b, LoanDetail detail)
    {
        b.OpenElement(127, "div");
        b.AddAttribute(128, "class", "card lp-chart");
        b.AddMarkupContent(129, "<span class=\"section-label\">Principal and interest over the loan</span>");
        b.OpenComponent<AmortisationChart>(130);
        b.AddComponentParameter(131, "Periods", detail.Schedule.Periods);
        b.AddComponentParameter(132, "Today", (DateOnly?)Today);
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(134, "div");
        b.AddAttribute(135, "class", "card lp-bills");
        b.AddMarkupContent(136, "<span class=\"section-label\">Instalment bills</span>");
        if (detail.Bills.Count == 0)
        {
            b.AddMarkupContent(137, "<p class=\"empty\">The first bill appears in Budget once something is released.</p>");
        }
        else
        {
            b.OpenElement(138, "ul");
            b.AddAttribute(139, "class", "lp-bills__list");
            // Only the first six bills in the order the service supplied are listed. The rest can
            // be reached through the Budget link below.
            foreach (var bill in detail.Bills.Take(6))
            {
                var pending = bill.Status == ScheduledTransactionStatus.Pending;
                b.OpenElement(140, "li");
                b.AddAttribute(141, "class", "lp-bill " + (pending ? "lp-bill--pending" : ""));
                b.OpenElement(142, "span");
                b.AddContent(143, bill.DueDate.ToString("d MMM yyyy"));
                b.CloseElement();
                b.OpenElement(144, "span");
                b.AddContent(145, bill.Description);
                b.CloseElement();
                b.OpenElement(146, "b");
                b.AddAttribute(147, "class", "num");
                // The absolute value is shown, so a bill stored as an outflow still reads as a
                // positive instalment.
                b.AddContent(148, Money.Inr0(Math.Abs(bill.Amount)));
                b.CloseElement();
                if (pending)
                {
                    b.OpenElement(149, "button");
                    b.AddAttribute(150, "class", "btn btn--accent lp-bill__pay");
                    // The lambda captures this iteration's bill, so each button pays its own row.
                    b.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PayBillAsync(bill)));
                    b.AddAttribute(152, "disabled", _busy);
                    b.AddAttribute(153, "title", "Posts the instalment from the paying account and splits it into principal and interest");
                    b.AddContent(154, "Mark paid");
                    b.CloseElement();
                }
                else
                {
                    // Only Done reads "Paid" with the good chip. Any other non-pending status
                    // shows its enum name.
                    var paid = bill.Status == ScheduledTransactionStatus.Done;
                    b.OpenElement(155, "span");
                    b.AddAttribute(156, "class", "chip " + (paid ? "chip--good" : ""));
                    b.AddContent(157, paid ? "Paid" : bill.Status.ToString());
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(159, "<p class=\"lp-bills__link\"><a class=\"link\" href=\"budget?tab=bills\">Or let an imported bank statement match it in Budget →</a></p>");
        }
        b.CloseElement();
    }

    /// <summary>
    /// Shows one page of the amortisation table, the buttons that move between pages, and a line
    /// per financial year.
    /// </summary>
    private void RenderSchedule(RenderTreeBuilder b, LoanDetail detail)
    {
        var periods = detail.Schedule.Periods;
        b.OpenElement(160, "div");
        b.AddAttribute(161, "class", "card lp-schedule");
        b.OpenElement(162, "table");
        b.AddAttribute(163, "class", "table lp-schedule__table");
        b.AddMarkupContent(164, "<thead><tr><th>#</th><th>Due</th><th>Kind</th><th class=\"num\">Opening</th><th class=\"num\">Interest</th><th class=\"num\">Principal</th><th class=\"num\">Instalment</th><th class=\"num\">Closing</th><th></th></tr></thead>");
        b.OpenElement(165, "tbody");
        // Example: with 240 periods and _scheduleFrom at 7, rows 8 to 43 are listed.
        foreach (var period in periods.Skip(_scheduleFrom).Take(SchedulePageSize))
        {
            var actual = period.Status == LoanEventStatus.Actual;
            b.OpenElement(166, "tr");
            // A row paid as recorded is styled as actual, and a row with a shortfall gets the
            // short style. Both can apply at once.
            b.AddAttribute(167, "class", "lp-period " + (actual ? "lp-period--actual" : "") + " " + (period.Shortfall ? "lp-period--short" : ""));
            NumberCell(b, 168, period.Index.ToString());
            b.OpenElement(172, "td");
            b.AddContent(173, period.To.ToString("d MMM yy"));
            b.CloseElement();
            b.OpenElement(175, "td");
            b.AddContent(176, period.Phase == RepaymentPhase.PreEmi ? "Pre-EMI" : "EMI");
            b.AddContent(177, period.Disbursed > 0 ? " +disb" : "");
            b.AddContent(178, period.Prepaid > 0 ? " +prepay" : "");
            b.CloseElement();
            NumberCell(b, 180, Money.Inr0(period.Opening));
            NumberCell(b, 184, Money.Inr0(period.Interest));
            // The Principal column adds any prepayment in that period to the scheduled principal,
            // so a prepaid month shows the full reduction.
            NumberCell(b, 188, Money.Inr0(period.Principal + period.Prepaid));
            NumberCell(b, 192, Money.Inr0(period.Payment));
            NumberCell(b, 196, Money.Inr0(period.Closing));
            b.OpenElement(200, "td");
            if (actual)
            {
                b.AddMarkupContent(201, "<span class=\"chip chip--good\">paid</span>");
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(203, "div");
        b.AddAttribute(204, "class", "lp-schedule__nav");
        b.OpenElement(205, "button");
        b.AddAttribute(206, "class", "btn");
        // Steps back one page and floors at 0. From 7 it goes to 0, not -29.
        b.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scheduleFrom = Math.Max(0, _scheduleFrom - SchedulePageSize); }));
        b.AddAttribute(208, "disabled", _scheduleFrom == 0);
        b.AddMarkupContent(209, "← Earlier");
        b.CloseElement();
        b.OpenElement(211, "span");
        b.AddContent(212, _scheduleFrom + 1);
        b.AddMarkupContent(213, "–");
        // With 240 periods from index 7 this reads "8–43 of 240". Min caps the upper figure on the
        // last page, for example "217–240".
        b.AddContent(214, Math.Min(periods.Count, _scheduleFrom + SchedulePageSize));
        b.AddContent(215, " of ");
        b.AddContent(216, periods.Count);
        b.CloseElement();
        b.OpenElement(218, "button");
        b.AddAttribute(219, "class", "btn");
        // Advances a full page. The disabled check below stops it once the next page would start
        // at or past the last period.
        b.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scheduleFrom += SchedulePageSize; }));
        b.AddAttribute(221, "disabled", _scheduleFrom + SchedulePageSize >= periods.Count);
        b.AddMarkupContent(222, "Later →");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(224, "div");
        b.AddAttribute(225, "class", "lp-years");
        // Per-year totals also add prepaid amounts to principal, and they mention Pre-EMI interest
        // only when it is above zero.
        foreach (var year in detail.Schedule.ByFinancialYear())
        {
            b.OpenElement(226, "span");
            b.AddAttribute(227, "class", "lp-year");
            b.OpenElement(228, "b");
            b.AddContent(229, year.Year.Label);
            b.CloseElement();
            b.AddContent(230, " interest ");
            b.AddContent(231, Money.Compact(year.Interest));
            b.AddContent(232, year.PreEmiInterest > 0 ? " (Pre-EMI " + Money.Compact(year.PreEmiInterest) + ")" : "");
            b.AddMarkupContent(233, " · principal ");
            b.AddContent(234, Money.Compact(year.Principal + year.Prepaid));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The terms are edited in their own component. This page only supplies the current terms and
    /// reloads after a save.
    /// </summary>
    private void RenderTerms(RenderTreeBuilder b, LoanDetail detail)
    {
        b.OpenComponent<LoanTermsForm>(235);
        b.AddComponentParameter(236, "Existing", detail.Terms);
        b.AddComponentParameter(237, "OnSave", EventCallback.Factory.Create<LoanTermsInput>(this, SaveTermsAsync));
        b.CloseComponent();
    }

    /// <summary>
    /// Builds the card for released funds, with its record button, modal and history table, then
    /// the card with the other three loan changes and their modals.
    /// </summary>
    private void RenderDisbursements(RenderTreeBuilder b, LoanDetail detail, LoanSummary s)
    {
        b.OpenElement(238, "div");
        b.AddAttribute(239, "class", "card lp-disb");
        b.OpenElement(240, "div");
        b.AddAttribute(241, "class", "lp-disb__head");
        b.AddMarkupContent(242, "<span class=\"section-label\">Released so far</span><span class=\"page-head__spacer\"></span>");
        b.OpenElement(243, "b");
        b.AddAttribute(244, "class", "num");
        b.AddContent(245, Money.Inr0(s.Disbursed));
        b.CloseElement();
        b.OpenElement(246, "span");
        b.AddAttribute(247, "class", "lp-disb__of");
        b.AddContent(248, "of ");
        b.AddContent(249, Money.Inr0(s.Sanctioned));
        b.AddMarkupContent(250, " · ");
        b.AddContent(251, Money.Inr0(s.Undisbursed));
        b.AddContent(252, " to come");
        b.CloseElement();
        // Recording is offered only for a live loan that still has money to release.
        if (s.IsLive && s.Undisbursed > 0)
        {
            b.OpenElement(253, "button");
            b.AddAttribute(254, "class", "btn btn--accent lp-disb__add");
            b.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _disbForm = new DisbForm(); }));
            b.AddContent(256, "Record disbursement");
            b.CloseElement();
        }
        b.CloseElement();

        if (_disbForm is { } disb)
        {
            RenderDisbursementModal(b, detail, disb);
        }

        // Only disbursement events are listed here. The Events tab shows every kind, each with its
        // own Undo.
        var released = detail.Events.Where(e => e.Kind == LoanEventKind.Disbursement).ToList();
        if (released.Count == 0)
        {
            b.AddMarkupContent(322, "<p class=\"empty\">Nothing released yet. Each disbursement raises what you owe and, against a demand, pays the builder.</p>");
        }
        else
        {
            b.OpenElement(323, "table");
            b.AddAttribute(324, "class", "table lp-disb__table");
            b.AddMarkupContent(325, "<thead><tr><th>Date</th><th>Against</th><th class=\"num\">Amount</th><th></th></tr></thead>");
            b.OpenElement(326, "tbody");
            foreach (var ev in released)
            {
                b.OpenElement(327, "tr");
                b.AddAttribute(328, "class", "lp-ev");
                b.OpenElement(329, "td");
                b.AddContent(330, ev.Date.ToString("d MMM yyyy"));
                b.CloseElement();
                b.OpenElement(331, "td");
                // A disbursement against a demand shows the demand's name. Otherwise it shows its
                // note, or "to borrower" when there is no note.
                b.AddContent(332, ev.DemandName ?? ev.Note ?? "to borrower");
                b.CloseElement();
                NumberCell(b, 333, Money.Inr0(ev.Amount));
                RenderUndoCell(b, 336, ev);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // Each button assigns a fresh form, so reopening a modal starts again from today's date
        // and empty values.
        b.OpenElement(342, "div");
        b.AddAttribute(343, "class", "card lp-actions");
        b.AddMarkupContent(344, "<span class=\"section-label\">Changes to the loan</span>");
        b.OpenElement(345, "div");
        b.AddAttribute(346, "class", "lp-actions__row");
        b.OpenElement(347, "button");
        b.AddAttribute(348, "class", "btn lp-prepay");
        b.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _prepayForm = new PrepayForm(); }));
        b.AddContent(350, "Record a prepayment");
        b.CloseElement();
        b.OpenElement(352, "button");
        b.AddAttribute(353, "class", "btn lp-rate");
        b.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rateForm = new RateForm(); }));
        b.AddContent(355, "Rate changed");
        b.CloseElement();
        b.OpenElement(357, "button");
        b.AddAttribute(358, "class", "btn lp-repay");
        b.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _repayForm = new RepayForm(); }));
        b.AddContent(360, "Instalment paid outside a bill");
        b.CloseElement();
        b.CloseElement();

        // These modals are added inside the actions card, one for each form that is currently
        // non-null.
        if (_prepayForm is { } prepay)
        {
            RenderPrepaymentModal(b, prepay);
        }
        if (_rateForm is { } rate)
        {
            RenderRateModal(b, rate);
        }
        if (_repayForm is { } repay)
        {
            RenderRepaymentModal(b, repay);
        }
        b.CloseElement();
    }

    /// <summary>
    /// The select's value is the chosen demand's id as text, or "" for no demand.
    /// SaveDisbursementAsync turns this into the nullable demand id and the no-demand flag.
    /// </summary>
    private void RenderDisbursementModal(RenderTreeBuilder b, LoanDetail detail, DisbForm form)
    {
        RenderModal(b, 257, "Disbursement", "Record a disbursement", "720px", () => { _disbForm = null; }, body =>
        {
            body.OpenElement(263, "div");
            body.AddAttribute(264, "class", "lp-form__grid");
            DateField(body, 265, "Released on", form.Date, value => form.Date = value);
            NumberField(body, 273, "field lp-disb__amount", "Amount (₹)", "1", form.Amount, value => form.Amount = value);
            body.OpenElement(283, "label");
            body.AddAttribute(284, "class", "field lp-disb__demand lp-form__wide");
            body.AddMarkupContent(285, "<span>Paid to the builder against</span>");
            body.OpenElement(286, "select");
            // The value attribute and the onchange binder together form manual two-way binding.
            // SetUpdatesAttributeName tells the renderer that this handler updates value, so the
            // browser's selection is not overwritten before the handler runs.
            body.AddAttribute(287, "value", BindConverter.FormatValue(form.DemandId, (CultureInfo?)null));
            body.AddAttribute(288, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => form.DemandId = value ?? "", form.DemandId, (CultureInfo?)null));
            body.SetUpdatesAttributeName("value");
            body.OpenElement(289, "option");
            // An option with the attribute name only and no value submits "", which is what stands
            // for "no demand".
            body.AddAttribute(290, "value");
            body.AddContent(291, "Not against a demand (to the borrower)");
            body.CloseElement();
            foreach (var demand in detail.OpenDemands)
            {
                body.OpenElement(292, "option");
                body.AddAttribute(293, "value", demand.Id);
                body.AddContent(294, demand.Name);
                body.AddMarkupContent(295, " · ");
                body.AddContent(296, Money.Inr0(demand.Outstanding));
                body.AddContent(297, " due ");
                body.AddContent(298, demand.DueDate.ToString("d MMM"));
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            TextField(body, 300, "Note", "optional", form.Note, value => form.Note = value);
            body.CloseElement();
            RenderError(body, 307);
            // Record stays disabled while a save is running and until a positive amount is
            // entered.
            RenderFormActions(body, 310, () => { _disbForm = null; }, "lp-disb__save", SaveDisbursementAsync, _busy || form.Amount <= 0);
        });
    }

    /// <summary>
    /// The select binds straight to the PrepaymentMode enum. Each option's value is the enum
    /// member, and the binder converts the selected text back to that member.
    /// </summary>
    private void RenderPrepaymentModal(RenderTreeBuilder b, PrepayForm form)
    {
        RenderModal(b, 361, "Prepayment", "Record a prepayment", "640px", () => { _prepayForm = null; }, body =>
        {
            body.OpenElement(367, "div");
            body.AddAttribute(368, "class", "lp-form__grid");
            DateField(body, 369, "Paid on", form.Date, value => form.Date = value);
            NumberField(body, 377, "field", "Amount (₹)", "1", form.Amount, value => form.Amount = value);
            NumberField(body, 387, "field", "Charges (₹)", "1", form.Charges, value => form.Charges = value);
            body.OpenElement(397, "label");
            body.AddAttribute(398, "class", "field");
            body.AddMarkupContent(399, "<span>Reduce</span>");
            body.OpenElement(400, "select");
            body.AddAttribute(401, "value", BindConverter.FormatValue(form.Mode, (CultureInfo?)null));
            body.AddAttribute(402, "onchange", EventCallback.Factory.CreateBinder(this, (PrepaymentMode value) => form.Mode = value, form.Mode, (CultureInfo?)null));
            body.SetUpdatesAttributeName("value");
            body.OpenElement(403, "option");
            body.AddAttribute(404, "value", PrepaymentMode.ReduceTenure);
            body.AddContent(405, "the tenure (same EMI)");
            body.CloseElement();
            body.OpenElement(406, "option");
            body.AddAttribute(407, "value", PrepaymentMode.ReduceEmi);
            body.AddContent(408, "the EMI (same tenure)");
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            RenderError(body, 409);
            RenderFormActions(body, 412, () => { _prepayForm = null; }, "lp-prepay__save", SavePrepaymentAsync, _busy || form.Amount <= 0);
        });
    }

    /// <summary>
    /// Mode is bound as a string so that the empty "Loan's default" option can exist beside the two
    /// RateResetMode members.
    /// </summary>
    private void RenderRateModal(RenderTreeBuilder b, RateForm form)
    {
        RenderModal(b, 423, "Rate change", "Record a rate change", "640px", () => { _rateForm = null; }, body =>
        {
            body.OpenElement(429, "div");
            body.AddAttribute(430, "class", "lp-form__grid");
            DateField(body, 431, "From", form.Date, value => form.Date = value);
            NumberField(body, 439, "field", "New rate (%)", "0.01", form.Rate, value => form.Rate = value);
            body.OpenElement(449, "label");
            body.AddAttribute(450, "class", "field");
            body.AddMarkupContent(451, "<span>What gives</span>");
            body.OpenElement(452, "select");
            body.AddAttribute(453, "value", BindConverter.FormatValue(form.Mode, (CultureInfo?)null));
            body.AddAttribute(454, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => form.Mode = value ?? "", form.Mode, (CultureInfo?)null));
            body.SetUpdatesAttributeName("value");
            body.OpenElement(455, "option");
            body.AddAttribute(456, "value");
            body.AddContent(457, "Loan's default");
            body.CloseElement();
            body.OpenElement(458, "option");
            body.AddAttribute(459, "value", RateResetMode.KeepEmiAdjustTenure);
            body.AddContent(460, "Keep the EMI");
            body.CloseElement();
            body.OpenElement(461, "option");
            body.AddAttribute(462, "value", RateResetMode.KeepTenureAdjustEmi);
            body.AddContent(463, "Keep the tenure");
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            RenderError(body, 464);
            // Unlike the amount forms, a rate of exactly 0 is accepted. Only a negative rate or a
            // save in progress disables Record.
            RenderFormActions(body, 467, () => { _rateForm = null; }, "lp-rate__save", SaveRateAsync, _busy || form.Rate < 0);
        });
    }

    /// <summary>
    /// The note field has no placeholder here, so TextField leaves that attribute off.
    /// </summary>
    private void RenderRepaymentModal(RenderTreeBuilder b, RepayForm form)
    {
        RenderModal(b, 478, "Repayment", "Record a repayment", "640px", () => { _repayForm = null; }, body =>
        {
            body.OpenElement(484, "div");
            body.AddAttribute(485, "class", "lp-form__grid");
            DateField(body, 486, "Paid on", form.Date, value => form.Date = value);
            NumberField(body, 494, "field", "Amount (₹)", "1", form.Amount, value => form.Amount = value);
            TextField(body, 504, "Note", null, form.Note, value => form.Note = value);
            body.CloseElement();
            RenderError(body, 510);
            RenderFormActions(body, 513, () => { _repayForm = null; }, "lp-repay__save", SaveRepaymentAsync, _busy || form.Amount <= 0);
        });
    }

    /// <summary>
    /// Lists every event in service order. Planned events are flagged, and each row's CSS class is
    /// the lower-cased event kind.
    /// </summary>
    private void RenderEvents(RenderTreeBuilder b, LoanDetail detail)
    {
        b.OpenElement(524, "div");
        b.AddAttribute(525, "class", "card lp-events");
        b.AddMarkupContent(526, "<span class=\"section-label\">Everything that shaped this loan</span>");
        if (detail.Events.Count == 0)
        {
            b.AddMarkupContent(527, "<p class=\"empty\">No events yet.</p>");
        }
        else
        {
            b.OpenElement(528, "table");
            b.AddAttribute(529, "class", "table lp-events__table");
            b.AddMarkupContent(530, "<thead><tr><th>Date</th><th>Event</th><th class=\"num\">Amount</th><th>Detail</th><th></th></tr></thead>");
            b.OpenElement(531, "tbody");
            foreach (var ev in detail.Events)
            {
                b.OpenElement(532, "tr");
                b.AddAttribute(533, "class", "lp-ev lp-ev--" + ev.Kind.ToString().ToLowerInvariant());
                b.OpenElement(534, "td");
                b.AddContent(535, ev.Date.ToString("d MMM yyyy"));
                b.CloseElement();
                b.OpenElement(537, "td");
                b.AddContent(538, Display.LoanEventKindLabel(ev.Kind));
                b.AddContent(539, ev.Status == LoanEventStatus.Planned ? " (planned)" : "");
                b.CloseElement();
                // A rate change shows its new annual rate as a percentage instead of an amount,
                // for example 8.75 as "8.75%" and 9.00 as "9%".
                NumberCell(b, 541, ev.Kind == LoanEventKind.RateChange ? $"{ev.NewAnnualRatePercent:0.##}%" : Money.Inr0(ev.Amount));
                b.OpenElement(545, "td");
                b.AddContent(546, ev.DemandName ?? ev.Note ?? "");
                // Charges are appended only when above zero, after the demand name or note.
                b.AddContent(547, ev.Charges > 0 ? " · charges " + Money.Inr0(ev.Charges) : "");
                b.CloseElement();
                RenderUndoCell(b, 549, ev);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The Attachments component is keyed to this loan by its route Id, so the Documents tab can be
    /// used even for data LoadAsync has not reloaded.
    /// </summary>
    private void RenderDocuments(RenderTreeBuilder b)
    {
        b.OpenElement(554, "div");
        b.AddAttribute(555, "class", "card");
        b.OpenComponent<Attachments>(556);
        b.AddComponentParameter(557, "OwnerKind", AttachmentOwner.Loan);
        b.AddComponentParameter(558, "OwnerId", Id);
        b.AddComponentParameter(559, "DefaultKind", AttachmentKind.Agreement);
        b.AddComponentParameter(560, "Title", "Loan documents");
        b.CloseComponent();
        b.CloseElement();
    }

    // --- render helpers ------------------------------------------------------------------

    private void RenderModal(RenderTreeBuilder b, int sequence, string label, string? title, string width, Action close, RenderFragment content)
    {
        // The region gives the modal its own sequence space. The Title parameter is left out
        // entirely when null, as with the edit modal. Closing runs the given action through an
        // EventCallback, so the page re-renders and the cleared field removes the modal.
        b.OpenRegion(sequence);
        b.OpenComponent<Modal>(0);
        b.AddComponentParameter(1, "Label", label);
        if (title is not null)
        {
            b.AddComponentParameter(2, "Title", title);
        }
        b.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, close));
        b.AddComponentParameter(4, "Width", width);
        b.AddComponentParameter(5, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps the Icon component in a region so callers need only one sequence number, and the same
    /// number can be used inside loops.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder b, int sequence, string name, double size)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a right-aligned numeric table cell with already formatted text inside its own
    /// region.
    /// </summary>
    private static void NumberCell(RenderTreeBuilder b, int sequence, string text)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "td");
        b.AddAttribute(1, "class", "num");
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Used by both the disbursement table and the events table. The button's lambda captures that
    /// row's event for RemoveEventAsync.
    /// </summary>
    private void RenderUndoCell(RenderTreeBuilder b, int sequence, LoanEventView ev)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "td");
        b.OpenElement(1, "button");
        b.AddAttribute(2, "class", "btn btn--ghost lp-ev__remove");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveEventAsync(ev)));
        b.AddContent(4, "Undo");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// HTML date inputs exchange values as yyyy-MM-dd whatever the user's locale is. Both
    /// formatting and parsing therefore use that pattern with the invariant culture, and the setter
    /// is called only after a successful parse.
    /// </summary>
    private void DateField(RenderTreeBuilder b, int sequence, string label, DateTime value, Action<DateTime> set)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "date");
        b.AddAttribute(6, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, set, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Number inputs always use a dot as the decimal separator, so formatting and parsing use the
    /// invariant culture. The step attribute sets the browser's increment, for example 1 for rupees
    /// and 0.01 for a rate.
    /// </summary>
    private void NumberField(RenderTreeBuilder b, int sequence, string cssClass, string label, string step, decimal value, Action<decimal> set)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", cssClass);
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "class", "num");
        b.AddAttribute(6, "type", "number");
        b.AddAttribute(7, "step", step);
        b.AddAttribute(8, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A null from the browser is stored as "", so form text fields are never null.
    /// </summary>
    private void TextField(RenderTreeBuilder b, int sequence, string label, string? placeholder, string value, Action<string> set)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field lp-form__wide");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        if (placeholder is not null)
        {
            b.AddAttribute(5, "placeholder", placeholder);
        }
        b.AddAttribute(6, "value", BindConverter.FormatValue(value, (CultureInfo?)null));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string? text) => set(text ?? ""), value, (CultureInfo?)null));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Adds nothing when there is no error, so a modal shows a message only after a save has
    /// failed.
    /// </summary>
    private void RenderError(RenderTreeBuilder b, int sequence)
    {
        if (_error is null) { return; }
        b.OpenRegion(sequence);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "set-note");
        b.AddContent(2, _error);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Cancel runs the given close action. Record runs the save function through an EventCallback
    /// and is disabled by the condition the caller works out.
    /// </summary>
    private void RenderFormActions(RenderTreeBuilder b, int sequence, Action cancel, string saveClass, Func<Task> save, bool disabled)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "lp-form__actions");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "class", "btn");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
        b.AddContent(5, "Cancel");
        b.CloseElement();
        b.OpenElement(6, "button");
        b.AddAttribute(7, "class", "btn btn--accent " + saveClass);
        b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, save));
        b.AddAttribute(9, "disabled", disabled);
        b.AddContent(10, "Record");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Emitted as a plain style element on every render, after the page's root element.
    /// </summary>
    private const string Styles = @"<style>
    .lp-title { margin-bottom:2px; }
    .lp-property { display:flex; align-items:center; gap:10px; text-decoration:none; color:inherit; margin:12px 0; }
    .lp-property__icon { display:inline-flex; width:30px; height:30px; border-radius:50%; align-items:center; justify-content:center; background:color-mix(in srgb, var(--primary) 18%, transparent); color:var(--primary); }
    .lp-property__text { display:flex; flex-direction:column; flex:1; }
    .lp-property__text span { font-size:.8rem; color:var(--text-muted); }
    .lp-facts { display:grid; grid-template-columns:repeat(auto-fit, minmax(170px, 1fr)); gap:12px; margin:14px 0; }
    .lp-fact__fig { font-family:var(--font-display); font-size:1.9rem; font-weight:200; line-height:1.1; margin-top:4px; }
    .lp-fact--main .lp-fact__fig { color:var(--primary); }
    .lp-fact__meta { font-size:.8rem; color:var(--text-muted); }
    .lp-notes p { font-size:.85rem; color:var(--text-muted); margin:4px 0; }
    .lp-tabs { margin-bottom:14px; }
    .lp-chart, .lp-bills, .lp-schedule, .lp-disb, .lp-actions, .lp-events { margin-bottom:12px; }
    .lp-bills__list { list-style:none; margin:8px 0 0; padding:0; }
    .lp-bill { display:grid; grid-template-columns:110px 1fr auto auto; gap:10px; align-items:center; padding:5px 0; border-bottom:1px solid var(--border); font-size:.9rem; }
    .lp-bills__link { font-size:.85rem; margin-top:8px; }
    .lp-schedule__nav { display:flex; justify-content:space-between; align-items:center; margin-top:10px; font-size:.85rem; color:var(--text-muted); }
    .lp-period--actual td { color:var(--text-strong); }
    .lp-period--short td { color:var(--bad); }
    .lp-years { display:flex; flex-wrap:wrap; gap:8px 18px; margin-top:12px; font-size:.82rem; color:var(--text-muted); }
    .lp-disb__head { display:flex; align-items:center; gap:10px; flex-wrap:wrap; }
    .lp-disb__of { font-size:.8rem; color:var(--text-muted); }
    .lp-form__grid { display:grid; grid-template-columns:repeat(auto-fit, minmax(160px, 1fr)); gap:10px 14px; margin-top:12px; }
    .lp-form__wide { grid-column:1 / -1; }
    .lp-form__actions { display:flex; justify-content:flex-end; gap:8px; margin-top:12px; }
    .lp-actions__row { display:flex; gap:8px; flex-wrap:wrap; margin-top:8px; }
</style>";

    /// <summary>
    /// State behind the disbursement modal. Date is today's date when the form is created, and
    /// DemandId "" means not against a demand.
    /// </summary>
    private sealed class DisbForm
    {
        public DateTime Date { get; set; } = DateTime.Today;
        public decimal Amount { get; set; }
        public string DemandId { get; set; } = "";
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// State behind the prepayment modal. Mode starts as the enum's default member, and Charges
    /// starts at 0.
    /// </summary>
    private sealed class PrepayForm
    {
        public DateTime Date { get; set; } = DateTime.Today;
        public decimal Amount { get; set; }
        public PrepaymentMode Mode { get; set; }
        public decimal Charges { get; set; }
    }

    /// <summary>
    /// State behind the rate modal. Mode "" selects the "Loan's default" option.
    /// </summary>
    private sealed class RateForm
    {
        public DateTime Date { get; set; } = DateTime.Today;
        public decimal Rate { get; set; }
        public string Mode { get; set; } = "";
    }

    /// <summary>
    /// State behind the repayment modal. Note is sent to the service as typed, including "".
    /// </summary>
    private sealed class RepayForm
    {
        public DateTime Date { get; set; } = DateTime.Today;
        public decimal Amount { get; set; }
        public string Note { get; set; } = "";
    }
}
