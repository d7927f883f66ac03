/*
 * Renders one household member's income-tax year as a hand-built Blazor render tree. For a past
 * year with an imported return whose history entry is found, it shows the year as filed; otherwise
 * it shows the year worked out from the accounts, with regimes, advance tax, income heads, user
 * lines and the computation. Around either one it adds a comparison with the return, multi-year
 * history, harvest ideas and two dialogs. Data arrives through LoadYearsAsync and then LoadAsync,
 * which refill the shared snapshot fields. Each change on the page calls a service and then
 * LoadAsync, so figures are reread after every edit. Importing takes two steps: PickAsync parses
 * into preview fields and ConfirmAsync stores them.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.App.Components.Shared;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Application.Tax;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Tax;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// The page answers at /tax-center. It implements IDisposable so it can detach its handler from the
/// person view's Changed event.
/// </summary>
[Route("/tax-center")]
public class TaxCenter : ComponentBase, IDisposable
{
    /// <summary>
    /// By use here: Years supplies people, years, year views, return handles, the year comparison,
    /// history and the per-year edits. Tax previews, imports, validates and deletes returns.
    /// Harvest feeds only the side card, and Platform only opens the file picker. View names the
    /// household member picked elsewhere and exposes the Changed event this page listens to.
    /// </summary>
    [Inject] private PersonView View { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAppPlatform Platform { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private HarvestIdeasService Harvest { get; set; } = default!;
    [Inject] private TaxYearService Years { get; set; } = default!;
    [Inject] private TaxCenterService Tax { get; set; } = default!;

    /// <summary>
    /// _people is the household's list from PeopleAsync. Every per-person service call receives the
    /// MemberId of _person, and that id may be null.
    /// </summary>
    private IReadOnlyList<TaxPerson> _people = [];
    /// <summary>
    /// _person is set by Chosen, so it is null only when _people is empty.
    /// </summary>
    private TaxPerson? _person;
    /// <summary>
    /// _years fills the tab strip in the order the service returns it, and LoadYearsAsync replaces
    /// the list on every call.
    /// </summary>
    private IReadOnlyList<FinancialYear> _years = [];
    /// <summary>
    /// The financial year containing today's date is only a starting value. LoadYearsAsync moves
    /// _year to the first listed year when the service does not offer this one.
    /// </summary>
    private FinancialYear _year = FinancialYear.Of(DateOnly.FromDateTime(DateTime.Today));
    /// <summary>
    /// _view, _filed, _review, _history and _historyInsights form the snapshot that LoadAsync
    /// refills. The render reads them and makes no service calls of its own. _view stays null until
    /// the first load finishes, and the page shows a skeleton card meanwhile.
    /// </summary>
    private TaxYearView? _view;
    /// <summary>
    /// _filed holds the full detail of the year's imported return, or null when there is none. It
    /// drives both the filed layout and the filed-return card.
    /// </summary>
    private TaxReturnDetail? _filed;
    /// <summary>
    /// _history has one entry per filed year, spanning all of the person's years. The render
    /// matches it to _year to find the filed figures and to tag year tabs.
    /// </summary>
    private IReadOnlyList<FiledReturnYear> _history = [];
    private IReadOnlyList<TaxInsight> _historyInsights = [];
    /// <summary>
    /// _review is loaded only when the year has an imported return, so it is null for every year
    /// without one.
    /// </summary>
    private TaxYearReviewResult? _review;
    /// <summary>
    /// _open holds the income heads whose item lists are expanded. It is cleared whenever the
    /// person or year changes, so a head opened for one year does not arrive open in the next.
    /// </summary>
    private readonly HashSet<TaxHead> _open = [];

    /// <summary>
    /// _preview, _previewBytes and _previewName live between PickAsync and ConfirmAsync. The parsed
    /// summary is shown, and the raw bytes and file name are what ConfirmAsync hands to the import.
    /// </summary>
    private ParsedTaxReturn? _preview;
    private byte[]? _previewBytes;
    private string? _previewName;
    /// <summary>
    /// _pdfCheck holds the result of the last PDF cross-check until its card is closed or a new
    /// pick starts.
    /// </summary>
    private TaxPdfValidation? _pdfCheck;
    /// <summary>
    /// _harvest stays null until the unawaited harvest load finishes, and the harvest card is
    /// absent until then.
    /// </summary>
    private HarvestIdeasSummary? _harvest;
    /// <summary>
    /// _busy disables the import, confirm and delete buttons while a file is read, imported or
    /// deleted. Each method that sets it clears it again in a finally block.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _error and _note feed the red and green banners. PickAsync clears both. ConfirmAsync clears
    /// only _error before it tries, then sets _note on success.
    /// </summary>
    private string? _error;
    private string? _note;

    /// <summary>The sale being marked exempt, while the dialog is open.</summary>
    private TaxItem? _exempting;
    /// <summary>
    /// This starts at the second entry of ExemptSections, but OpenExempt overwrites it each time
    /// the dialog opens. A null _exemptAmount stands for the whole gain, as the dialog's field
    /// label says.
    /// </summary>
    private string _exemptSection = ExemptSections[1].Code;
    private decimal? _exemptAmount;

    /// <summary>
    /// _adding shows the add-a-line dialog, and the _line fields below are its inputs. OpenLine
    /// resets the kind, label, amount, date and error but keeps the last section and gain class
    /// chosen.
    /// </summary>
    private bool _adding;
    private TaxAdjustmentKind _lineKind = TaxAdjustmentKind.Tds;
    private string? _lineLabel;
    private string _lineSection = "80C";
    private GainClass _lineGain = GainClass.OtherLong;
    private decimal? _lineAmount;
    private DateOnly? _lineDate;
    private string? _lineError;

    /// <summary>
    /// LineKinds drives the kind tabs in LineForm and also the fallback text in LinePlaceholder.
    /// The First call there needs _lineKind to appear in this array; the form only ever sets kinds
    /// taken from it, or the TDS default.
    /// </summary>
    private static readonly (TaxAdjustmentKind Kind, string Name)[] LineKinds =
        [(TaxAdjustmentKind.Tds, "TDS"), (TaxAdjustmentKind.TaxPaid, "Tax paid"),
         (TaxAdjustmentKind.Salary, "Salary"), (TaxAdjustmentKind.Interest, "Interest"),
         (TaxAdjustmentKind.Dividends, "Dividends"), (TaxAdjustmentKind.Rent, "Rent"),
         (TaxAdjustmentKind.Business, "Business"), (TaxAdjustmentKind.OtherIncome, "Other income"),
         (TaxAdjustmentKind.CapitalGain, "Capital gain"), (TaxAdjustmentKind.Deduction, "Deduction")];

    /// <summary>
    /// GainKinds lists the classes a manual capital-gain line can be taxed as. The rates inside the
    /// names are display text and take no part in any figure on this page.
    /// </summary>
    private static readonly (GainClass Class, string Name)[] GainKinds =
        [(GainClass.EquityShort, "Equity, short-term (20%)"), (GainClass.EquityLong, "Equity, long-term (12.5%)"),
         (GainClass.OtherLong, "Other long-term (12.5%)"), (GainClass.Slab, "At the slab rate")];

    /// <summary>
    /// DeductionSections are the codes offered on the deduction tab. The chosen code is sent with
    /// the line and also shapes the default label, e.g. picking 80D gives "80D investments".
    /// </summary>
    private static readonly string[] DeductionSections = ["80C", "80D", "80CCD(1B)", "24(b)", "80E", "80G"];

    /// <summary>The label an entry gets until someone names it.</summary>
    private string LinePlaceholder => _lineKind switch
    {
        TaxAdjustmentKind.Tds => "TDS on salary (payslips, Form 16)",
        TaxAdjustmentKind.TaxPaid => "Advance tax paid",
        TaxAdjustmentKind.Salary => "Salary not seen in the accounts",
        TaxAdjustmentKind.Deduction => _lineSection + " investments",
        TaxAdjustmentKind.CapitalGain => "Gain on a sale the trades do not show",
        _ => LineKinds.First(k => k.Kind == _lineKind).Name,
    };

    /// <summary>
    /// Loads in a fixed order. People come first because Chosen needs them, then years because
    /// LoadYearsAsync may move _year, then the year itself. Changed is subscribed before the year
    /// loads, so a person switch made during loading still reaches OnPersonChanged. While these
    /// awaits are pending Blazor renders with _view null, which draws the skeleton.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _people = await Years.PeopleAsync(Session.HouseholdId);
        _person = Chosen();
        View.Changed += OnPersonChanged;
        await LoadYearsAsync();
        await LoadAsync();
        // The task is discarded, so LoadHarvestAsync handles its own failures. It also requests
        // its own render through InvokeAsync once it has a result.
        _ = LoadHarvestAsync(); // a side tool; it must never hold the page's first paint
    }

    /// <summary>
    /// Refetches the years for the current person, keyed by MemberId, which may be null.
    /// </summary>
    private async Task LoadYearsAsync()
    {
        _years = await Years.YearsAsync(Session.HouseholdId, _person?.MemberId);
        // If the selected year is not offered, the first listed year is taken, or the type's
        // default when the list is empty. A caller that wants a specific year must set _year after
        // this call, as ConfirmAsync does.
        if (!_years.Contains(_year)) _year = _years.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the snapshot for _person and _year one call at a time. Each await finishes before
    /// the next starts, so a slow call delays everything after it.
    /// </summary>
    private async Task LoadAsync()
    {
        _view = await Years.GetAsync(Session.HouseholdId, _person?.MemberId, _year);

        // ReturnAsync yields only a handle to the year's imported return. Its Id fetches the full
        // detail shown in the filed-return card and used by the filed layout. With no handle,
        // _filed becomes null without a second call.
        var filed = await Years.ReturnAsync(Session.HouseholdId, _person?.MemberId, _year);
        _filed = filed is null ? null : await Tax.GetReturnAsync(Session.HouseholdId, filed.Id);

        // The comparison with the return is skipped when no return exists, leaving _review null.
        // History is fetched on every load because it covers all of the person's returns,
        // whichever year is selected.
        _review = filed is null ? null : await Years.ReviewAsync(Session.HouseholdId, _person?.MemberId, _year);

        (_history, _historyInsights) = await Years.HistoryAsync(Session.HouseholdId, _person?.MemberId);
    }

    /// <summary>
    /// Any failure from the harvest service is replaced by HarvestIdeasSummary.Empty, so the page
    /// itself never surfaces the error. The card's HasIdeas check then decides whether anything
    /// shows.
    /// </summary>
    private async Task LoadHarvestAsync()
    {
        HarvestIdeasSummary harvest;
        try { harvest = await Harvest.GetAsync(Session.HouseholdId); }
        catch { harvest = HarvestIdeasSummary.Empty; }

        _harvest = harvest;
        // This method runs unawaited and may resume outside the component's dispatcher.
        // StateHasChanged is therefore queued through InvokeAsync, which runs it there.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Prefers the person whose MemberId equals the member View names for this household. People
    /// without a MemberId are skipped, so a null never matches a null. When nobody matches it takes
    /// the first person, and when _people is empty it returns null.
    /// </summary>
    private TaxPerson? Chosen() => _people.FirstOrDefault(p => p.MemberId is not null && p.MemberId == View.For(Session.HouseholdId)) ?? _people.FirstOrDefault();

    /// <summary>
    /// Changed may be raised outside this component's dispatcher, so the work runs through
    /// InvokeAsync and the returned task is discarded. A reload happens only when the chosen
    /// person's MemberId differs from the one shown. A repeated notice for the same person
    /// therefore costs one render and no fetch.
    /// </summary>
    private void OnPersonChanged() => _ = InvokeAsync(async () =>
    {
        var person = Chosen();
        if (person is not null && person.MemberId != _person?.MemberId) await PickPersonAsync(person);
        StateHasChanged();
    });

    /// <summary>
    /// Detaching here stops View from calling back into a page that Blazor has already disposed.
    /// </summary>
    public void Dispose() => View.Changed -= OnPersonChanged;

    /// <summary>
    /// The year list is reloaded before the year itself, because another person may have a
    /// different set of years. LoadYearsAsync can move _year onto one of them before LoadAsync
    /// reads it.
    /// </summary>
    private async Task PickPersonAsync(TaxPerson p)
    {
        _person = p;
        _open.Clear();
        await LoadYearsAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Shared by the year tabs and the history rows. The year list is not refetched, because it
    /// depends only on the person.
    /// </summary>
    private async Task PickYearAsync(FinancialYear y)
    {
        _year = y;
        _open.Clear();
        await LoadAsync();
    }

    private void Toggle(TaxHead h)
    {
        // HashSet.Remove returns false when the head was absent, and only then is it added, so one
        // call flips the state. A closed head opens and an open head closes.
        if (!_open.Remove(h)) _open.Add(h);
    }

    /// <summary>
    /// The flag belongs to the bank transaction, not to the year. The item list sends true for an
    /// untreated item and false for a treated one, so the same button either marks it not taxable
    /// or counts it again.
    /// </summary>
    private async Task SetNotTaxableAsync(Guid txId, bool notTaxable)
    {
        await Years.SetNotTaxableAsync(Session.HouseholdId, txId, notTaxable);
        await LoadAsync();
    }

    /// <summary>
    /// Open the exemption dialog for a sale. A long-term fund or equity gain starts at 54F, any
    /// other long-term gain at 54, a short-term gain at Other.
    /// </summary>
    private void OpenExempt(TaxItem item)
    {
        _exempting = item;
        // Example: a long-term sale of a fund, or one under EquityLong, starts at "54F". A
        // long-term sale under any other head starts at "54". Any short-term sale starts at
        // "Other". The amount is cleared so the blank field means the whole gain.
        _exemptSection = item.LongTerm
            ? item.IsFund || item.Head == TaxHead.EquityLong ? "54F" : "54"
            : "Other";
        _exemptAmount = null;
    }

    /// <summary>The sections a gain can be exempt under.</summary>
    private static readonly (string Code, string Name)[] ExemptSections =
    [
        ("54", "54 · into a house (sold a house)"),
        ("54F", "54F · into a house (sold anything else)"),
        ("54EC", "54EC · capital-gains bonds"),
        ("Other", "Other"),
    ];

    /// <summary>
    /// Picks the text by section, then appends a short-term warning unless the gain is long-term or
    /// the section is "Other". Traces: "54" with a short-term gain gives the house text plus " This
    /// gain is short-term." "Other" with a short-term gain matches the !longTerm arm and gets no
    /// suffix. "Other" with a long-term gain falls to the last arm. No arm names "Other", so it
    /// always reaches one of the two discard arms.
    /// </summary>
    private static string ExemptHint(string section, bool longTerm) => section switch
    {
        "54"             => "A long-term gain on a house, put into another house within two years of the sale (or three to build). Up to ₹10 Cr.",
        "54F"            => "A long-term gain on anything but a house — shares, funds, gold — exempt in proportion to the sale proceeds put into a house; all of it when the whole proceeds go in. You may own at most one other house.",
        "54EC"           => "A long-term gain on land or a building, put into NHAI, REC, PFC or IRFC bonds within six months, up to ₹50 L.",
        _ when !longTerm => "Short-term gains have no house or bond exemption; use this only if you are sure.",
        _                => "Any other reason the gain is not taxed.",
    } + (longTerm || section == "Other" ? "" : " This gain is short-term.");

    /// <summary>
    /// Needs both an open dialog and a sale id on its item. If either is missing the method returns
    /// without saving, and the dialog stays open.
    /// </summary>
    private async Task SaveExemptAsync()
    {
        if (_exempting?.SecurityTransactionId is not { } saleId) return;
        await Years.SetExemptAsync(Session.HouseholdId, saleId, _exemptSection, _exemptAmount);
        // The dialog field is cleared before the reload, so the next render no longer draws the
        // modal.
        _exempting = null;
        await LoadAsync();
    }

    /// <summary>
    /// Sending null for both section and amount removes the exemption through the same call that
    /// sets one.
    /// </summary>
    private async Task ClearExemptAsync(Guid saleId)
    {
        await Years.SetExemptAsync(Session.HouseholdId, saleId, section: null, amount: null);
        await LoadAsync();
    }

    /// <summary>Flip a fund sorted the wrong way: one under an equity head becomes a debt fund, any other an equity fund.</summary>
    private async Task FlipFundAsync(Guid securityId, TaxHead head)
    {
        // The flag is true when the fund now sits under a head other than the two equity heads. A
        // fund under SlabGains sends true and one under EquityLong sends false, so each click
        // moves the fund to the other side.
        await Years.SetFundKindAsync(Session.HouseholdId, securityId, head is not (TaxHead.EquityShort or TaxHead.EquityLong));
        await LoadAsync();
    }

    /// <summary>Pick the regime for the year on screen; null hands it back to the cheaper one.</summary>
    private async Task SetRegimeAsync(TaxRegimeChoice? regime)
    {
        // The choice is stored per person and year. After the reload, the view's Chosen and
        // ChosenByPerson decide which regime card says Using and whether the link back to the
        // cheaper regime shows.
        await Years.SetRegimeAsync(Session.HouseholdId, _person?.MemberId, _year, regime);
        await LoadAsync();
    }

    /// <summary>
    /// Opening always resets the kind to TDS and clears the amount, label, date and error.
    /// _lineSection and _lineGain keep their last values, so a second deduction opens on the
    /// previous section.
    /// </summary>
    private void OpenLine()
    {
        _adding = true;
        _lineKind = TaxAdjustmentKind.Tds;
        _lineLabel = null;
        _lineAmount = null;
        _lineDate = null;
        _lineError = null;
    }

    private async Task SaveLineAsync()
    {
        _lineError = null;
        // A missing or zero amount is rejected with an inline error, and the dialog stays open.
        // Negative amounts pass this check.
        if (_lineAmount is not { } amount || amount == 0)
        {
            _lineError = "Enter an amount.";
            return;
        }

        // A blank or whitespace-only label is replaced by the placeholder for the current kind. A
        // deduction under 80D is stored as "80D investments", and an interest line as "Interest"
        // taken from LineKinds.
        var label = string.IsNullOrWhiteSpace(_lineLabel) ? LinePlaceholder : _lineLabel;
        // The section is sent only for deductions and the gain class only for capital gains,
        // whatever those fields still hold. The date is sent as entered, or null.
        await Years.AddAdjustmentAsync(Session.HouseholdId, _person?.MemberId, _year, _lineKind,
            amount, label,
            _lineKind == TaxAdjustmentKind.Deduction ? _lineSection : null,
            _lineKind == TaxAdjustmentKind.CapitalGain ? _lineGain : null,
            _lineDate);
        // The dialog closes only after the save returns. A failing save therefore leaves it open
        // with the entered values intact.
        _adding = false;
        await LoadAsync();
    }

    private async Task RemoveAdjustmentAsync(Guid id)
    {
        await Years.RemoveAdjustmentAsync(Session.HouseholdId, id);
        await LoadAsync();
    }

    /// <summary>
    /// Serves both header buttons and the import prompt; the title is only the picker's caption.
    /// The file's extension decides what happens, not the button pressed: a .pdf goes to the
    /// cross-check and anything else is parsed as a return. Every old result is cleared first, so a
    /// failed pick leaves no earlier preview or check on screen.
    /// </summary>
    private async Task PickAsync(string pickerTitle)
    {
        _error = _note = null;
        _preview = null;
        _pdfCheck = null;
        _busy = true;
        try
        {
            var file = await Platform.PickFileAsync(pickerTitle, PickKind.Any);
            // A cancelled picker returns here, and the finally block still clears _busy.
            if (file is null) return;
            await using (var stream = await file.OpenReadAsync())
            using (var ms = new MemoryStream())
            {
                // The whole file is copied into memory because the bytes are used after the stream
                // closes. ConfirmAsync imports them later, on a separate click.
                await stream.CopyToAsync(ms);
                var bytes = ms.ToArray();

                // A PDF is only cross-checked against the returns already on file.
                if (Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // The result stays in _pdfCheck and also tags the filed-return card when the
                    // assessment years agree. The reload then refreshes the snapshot around it.
                    _pdfCheck = await Tax.ValidatePdfAsync(Session.HouseholdId, bytes);
                    await LoadAsync();
                    return;
                }

                _previewBytes = bytes;
                _previewName = file.FileName;
                // Preview only parses and stores nothing. A parse failure lands in the catch below
                // and shows its message in the red banner.
                _preview = Tax.Preview(bytes, _previewName);
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _preview = null;
            _pdfCheck = null;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Clearing _preview also brings back the header import buttons, which are hidden while a
    /// preview is waiting.
    /// </summary>
    private void CancelPreview()
    {
        _preview = null;
        _previewBytes = null;
        _previewName = null;
    }

    /// <summary>
    /// Imports the bytes kept since PickAsync, saving the return under the shown person's MemberId.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (_previewBytes is null) return;
        _busy = true;
        _error = null;
        try
        {
            var r = await Tax.ImportAsync(Session.HouseholdId, _previewName!, _previewBytes, default, _person?.MemberId);
            // The return names its assessment year, and the financial year it covers starts one
            // year earlier: AssessmentYearStart N becomes new FinancialYear(N − 1). The note tells
            // three outcomes apart: the same return already on file, an earlier import replaced,
            // or a new import.
            var year = new FinancialYear(r.AssessmentYearStart - 1);
            _note = r.AlreadyImported ? $"{year.TaxLabel} was already imported."
                  : r.ReplacedExisting ? $"Updated {year.TaxLabel}."
                  : $"Imported {year.TaxLabel}.";
            CancelPreview();
            // Years are reloaded before _year is set. LoadYearsAsync's fallback therefore cannot
            // overwrite the imported year, and the year's tab is listed when the page renders.
            await LoadYearsAsync();
            _year = year;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// There is no catch here, so a failure from the delete or the reload goes to Blazor's own
    /// handling. The finally block only clears _busy.
    /// </summary>
    private async Task DeleteAsync(Guid id)
    {
        _busy = true;
        try { await Tax.DeleteReturnAsync(Session.HouseholdId, id); await LoadAsync(); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Chip text for the user's lines. A deduction shows its section, or "Deduction" when it has
    /// none. Kinds without an arm show the enum member's name, e.g. Salary reads "Salary".
    /// </summary>
    private static string KindLabel(TaxAdjustment a) => a.Kind switch
    {
        TaxAdjustmentKind.Deduction    => a.Section ?? "Deduction",
        TaxAdjustmentKind.TaxPaid      => "Tax paid",
        TaxAdjustmentKind.OtherIncome  => "Other income",
        TaxAdjustmentKind.CapitalGain  => "Gain",
        _                              => a.Kind.ToString(),
    };

    /// <summary>Where an auto-found deduction came from, so the user can tell what to check.</summary>
    private static string DeductionSource(TaxYearView y, string section)
    {
        // The user's own line wins. Any deduction adjustment whose section matches, ignoring case,
        // labels the row "your line". Otherwise the notes of auto-found lines with exactly this
        // label are joined with commas, so two notes read "first, second". With none, 80TTA and
        // 80TTB fall back to "savings interest" and any other section to an empty string.
        if (y.Adjustments.Any(a => a.Kind == TaxAdjustmentKind.Deduction
            && string.Equals(a.Section, section, StringComparison.OrdinalIgnoreCase))) return "your line";

        var fromAccounts = y.AutoDeductions.Where(l => l.Label == section).Select(l => l.Note).ToList();
        return fromAccounts.Count > 0 ? string.Join(", ", fromAccounts)
             : section is "80TTA" or "80TTB" ? "savings interest" : "";
    }

    /// <summary>
    /// The discard arm covers OtherLong and any head without its own arm, so such a head is shown
    /// as other long-term gains.
    /// </summary>
    private static string HeadName(TaxHead h) => h switch
    {
        TaxHead.Salary                => "Salary",
        TaxHead.Rent                  => "Rent (house property)",
        TaxHead.Business              => "Business and freelance",
        TaxHead.Interest              => "Interest",
        TaxHead.Dividends             => "Dividends",
        TaxHead.OtherIncome           => "Other income",
        TaxHead.EquityShort           => "Equity, short-term",
        TaxHead.EquityLong            => "Equity, long-term",
        TaxHead.SlabGains             => "Gains at the slab rate",
        _                             => "Other long-term gains",
    };

    /// <summary>
    /// Heads without a note of their own, such as Salary, Interest, Dividends or Business, fall to
    /// the slab-rate text.
    /// </summary>
    private static string HeadNote(TaxHead h) => h switch
    {
        TaxHead.Rent             => "30% standard deduction",
        TaxHead.EquityShort      => "20% · old 111A, new 196",
        TaxHead.EquityLong       => "12.5% over ₹1.25 L · old 112A, new 198",
        TaxHead.SlabGains        => "foreign, gold or unlisted under 24 months; debt funds",
        TaxHead.OtherLong        => "12.5% · old 112, new 197",
        _                        => "slab rate",
    };

    /// <summary>
    /// Income heads get their own icons, three of them looked up through Display.CategoryIcon. The
    /// four gain heads reach the discard arm and share the trending-up icon.
    /// </summary>
    private static string HeadIcon(TaxHead h) => h switch
    {
        TaxHead.Salary => Display.CategoryIcon("salary"),
        TaxHead.Rent => "house",
        TaxHead.Business => "briefcase",
        TaxHead.Interest => Display.CategoryIcon("interest"),
        TaxHead.Dividends => Display.CategoryIcon("dividend"),
        TaxHead.OtherIncome => "gift",
        _ => "trending-up",
    };

    /// <summary>
    /// Years starting at or after FinancialYear.TaxYearFrom are labelled "Tax year " and earlier
    /// ones "FY ". Callers print year.Short after the prefix.
    /// </summary>
    private static string YearPrefix(FinancialYear y) => y.StartYear >= FinancialYear.TaxYearFrom ? "Tax year " : "FY ";

    /// <summary>
    /// Tax over taxable income as a percentage with one decimal, formatted in the current culture.
    /// Income at or below zero gives "0%" and avoids dividing by zero. Example: 120000 tax on
    /// 1000000 gives "12.0%".
    /// </summary>
    private static string EffectiveRate(TaxComputation c)
        => c.TotalIncome <= 0 ? "0%" : (c.TotalTax / c.TotalIncome * 100m).ToString("0.0") + "%";

    /// <summary>A 0 to 1 share as the width of a bar.</summary>
    private static string Pct(double fraction) => (Math.Clamp(fraction, 0d, 1d) * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>Whole units print without a dot; fractional ones keep up to three places.</summary>
    private static string Qty(decimal q) => q == decimal.Truncate(q) ? decimal.Truncate(q).ToString("0") : q.ToString("0.###");

    /// <summary>
    /// Form types without an arm read as plain "ITR".
    /// </summary>
    private static string FormLabel(ItrFormType f) => f switch
    {
        ItrFormType.Itr1 => "ITR-1",
        ItrFormType.Itr2 => "ITR-2",
        ItrFormType.Itr3 => "ITR-3",
        ItrFormType.Itr4 => "ITR-4",
        _ => "ITR",
    };

    /// <summary>
    /// Returns null for any value other than Old or New. Callers test the result with is { }, so
    /// the regime part of a line is dropped rather than printed empty.
    /// </summary>
    private static string? RegimeLabel(TaxRegime r) => r switch
    {
        TaxRegime.Old => "Old regime",
        TaxRegime.New => "New regime",
        _ => null,
    };

    /// <summary>
    /// Returns a fragment that draws one label-and-amount row. Each AddContent of it becomes its
    /// own region, so its sequence numbers, set above the page's, cannot clash with the caller's.
    /// The class string keeps both slots: strong alone gives "tc-row tc-row--strong " with a
    /// trailing space, which HTML ignores.
    /// </summary>
    private RenderFragment Row(string label, decimal amount, bool strong = false, bool muted = false) => builder =>
    {
        builder.OpenElement(1016, "div");
        builder.AddAttribute(1017, "class", "tc-row " + (strong ? "tc-row--strong" : "") + " " + (muted ? "tc-row--muted" : ""));
        builder.OpenElement(1018, "span");
        builder.AddAttribute(1019, "class", "tc-row__k");
        builder.AddContent(1020, label);
        builder.CloseElement();
        builder.AddMarkupContent(1021, " <span class=\"tc-row__sp\"></span> ");
        builder.OpenElement(1022, "span");
        builder.AddAttribute(1023, "class", "tc-row__v");
        builder.AddContent(1024, Money.Inr0(amount));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Draws the same row as Row; the computation card calls this name and the filed-return card
    /// calls Row. The style sheet tightens rows only inside .tx-calc, so the two cards still look
    /// different.
    /// </summary>
    private RenderFragment CalcRow(string label, decimal amount, bool strong = false, bool muted = false)
        => Row(label, amount, strong, muted);

    /// <summary>One insight, tinted by its tone.</summary>
    private static RenderFragment Insight(TaxInsight insight) => builder =>
    {
        builder.OpenElement(0, "div");
        // The tone's enum name, lower-cased, becomes a modifier class. A tone named Watch gives
        // tx-insight--watch, which the style sheet gives a gold edge. A tone with no matching rule
        // keeps the default border.
        builder.AddAttribute(1, "class", "tx-insight tx-insight--" + insight.Tone.ToString().ToLowerInvariant());
        builder.OpenElement(2, "b");
        builder.AddContent(3, insight.Title);
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddContent(5, insight.Detail);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Draws the whole page by hand with fixed sequence numbers, which must stay unique and rising
    /// within each method when editing. Inside loops the same numbers repeat for every row and rows
    /// carry no keys, so Blazor's diff matches them by position. Sections run top to bottom: head,
    /// person and year picker, banners, import preview, PDF check, the year itself, history, the
    /// home-loan card, harvest ideas, then the dialogs and the style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reveal");

        // Page head and the import buttons
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head__text");
        builder.AddMarkupContent(6, "<h1 class=\"page-title\">Tax</h1> ");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "page-sub");
        // Once a view is loaded the subtitle names its year and person. Until then it shows a
        // generic line.
        builder.AddContent(9, _view is null ? "Your tax year, from your own accounts." : _view.Year.TaxLabel + " · " + _view.Person.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, " <div class=\"page-head__spacer\"></div>");
        // The import buttons are hidden while a preview waits, so another pick cannot replace it
        // mid-decision. Both buttons run PickAsync and differ only in the picker title.
        if (_preview is null)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync("Choose the acknowledgement PDF to cross-check")));
            builder.AddAttribute(14, "disabled", _busy);
            builder.AddContent(15, "Cross-check PDF");
            builder.CloseElement();
            builder.AddMarkupContent(16, " ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "btn btn--accent");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync("Choose an ITR e-filing JSON")));
            builder.AddAttribute(20, "disabled", _busy);
            // The accent button's text doubles as the busy indicator. It also reads "Reading…"
            // while a PDF picked through the other button is checked.
            builder.AddContent(21, _busy ? "Reading…" : "Import ITR JSON");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");

        // Whose year and which
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "tx-pick");
        // No callback is passed to PersonSwitch. The page learns of a switch through View.Changed
        // in OnPersonChanged.
        builder.OpenComponent<PersonSwitch>(25);
        builder.AddComponentParameter(26, "AllowEveryone", false);
        builder.CloseComponent();
        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "tx-years");
        builder.AddAttribute(30, "role", "tablist");
        builder.AddAttribute(31, "aria-label", "Tax year");
        builder.AddAttribute(32, "data-swipe-tabs");
        // Today's year is computed on every render, so the "now" tag follows the clock.
        var today = FinancialYear.Of(DateOnly.FromDateTime(DateTime.Today));
        foreach (var year in _years)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "tx-yeartab " + (year == _year ? "tx-yeartab--on" : ""));
            builder.AddAttribute(35, "role", "tab");
            builder.AddAttribute(36, "aria-selected", year == _year);
            builder.AddAttribute(37, "data-year", year.StartYear);
            // A foreach variable is fresh in each iteration, so every tab's lambda picks its own
            // year.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickYearAsync(year)));
            builder.AddContent(39, YearPrefix(year) + year.Short);
            // The "now" test runs first, so a current year that also has a filed return shows only
            // "now".
            if (year == today)
                builder.AddMarkupContent(40, "<i>now</i>");
            else if (_history.Any(h => h.Year == year))
                builder.AddMarkupContent(41, "<i class=\"tx-yeartab__filed\">filed</i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Both banners can show at once. _note stays until the next pick clears it or another
        // import replaces it.
        if (_note is not null)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "tc-banner tc-banner--ok");
            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, "Name", "check");
            builder.AddComponentParameter(46, "Size", 15d);
            builder.CloseComponent();
            builder.AddContent(47, " ");
            builder.AddContent(48, _note);
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "tc-banner tc-banner--err");
            builder.OpenComponent<Icon>(51);
            builder.AddComponentParameter(52, "Name", "x");
            builder.AddComponentParameter(53, "Size", 15d);
            builder.CloseComponent();
            builder.AddContent(54, " ");
            builder.AddContent(55, _error);
            builder.CloseElement();
        }

        // Import preview
        if (_preview is { } preview)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "card tc-preview");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "tc-preview__head");
            builder.OpenElement(60, "div");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "section-label");
            builder.AddMarkupContent(63, "Import — ");
            builder.AddContent(64, FormLabel(preview.FormType));
            builder.AddMarkupContent(65, " · ");
            builder.AddContent(66, new FinancialYear(preview.AssessmentYearStart - 1).TaxLabel);
            builder.CloseElement();
            builder.AddMarkupContent(67, " ");
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "tc-sub");
            builder.AddContent(70, preview.AssesseeName);
            builder.AddContent(71, preview.Pan == null ? "" : " · " + preview.Pan);
            builder.AddContent(72, RegimeLabel(preview.Regime) is { } regime ? " · " + regime : "");
            builder.AddMarkupContent(73, " · saved as ");
            builder.AddContent(74, _person?.Name);
            builder.AddContent(75, "'s return");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, " ");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "tc-preview__fig");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "num tc-preview__amt");
            builder.AddContent(81, Money.Inr0(preview.TotalIncome));
            builder.CloseElement();
            builder.AddMarkupContent(82, " ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "tc-sub");
            builder.AddMarkupContent(85, "taxable income · net tax ");
            builder.AddContent(86, Money.Inr0(preview.NetTaxLiability));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, " ");
            builder.AddMarkupContent(88, "<p class=\"tc-note\">The return is kept for its year and read against the plan kept through that year. Importing the same year again replaces it.</p> ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "tc-preview__actions");
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "btn");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPreview));
            // Cancel and Confirm are both disabled while busy, so CancelPreview cannot clear the
            // bytes while an import is running.
            builder.AddAttribute(94, "disabled", _busy);
            builder.AddContent(95, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(96, " ");
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "btn btn--accent");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddAttribute(100, "disabled", _busy);
            builder.AddContent(101, _busy ? "Importing…" : "Import this return");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // PDF cross-check
        if (_pdfCheck is { } check)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "card tc-preview");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "tc-preview__head");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "section-label");
            builder.AddContent(108, "PDF cross-check ");
            builder.AddContent(109, check.ReturnFound ? "— " + check.AssessmentYearLabel : "");
            builder.CloseElement();
            builder.AddMarkupContent(110, " ");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "tc-x");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pdfCheck = null));
            builder.AddAttribute(114, "aria-label", "Close");
            builder.AddContent(115, "×");
            builder.CloseElement();
            builder.CloseElement();
            // Without a matching return on file, the service's message stands alone. Otherwise the
            // chip colour follows AllMatched and its count reads Matched / Total. The table lists
            // each field with its expected value and whether the PDF contained it.
            if (!check.ReturnFound)
            {
                builder.OpenElement(116, "p");
                builder.AddAttribute(117, "class", "tc-sub");
                builder.AddContent(118, check.Message);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "tc-verdict");
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "chip " + (check.AllMatched ? "chip--good" : "chip--warn"));
                builder.AddContent(123, check.AllMatched ? "✓" : "⚠");
                builder.AddContent(124, " PDF cross-check: ");
                builder.AddContent(125, check.Matched);
                builder.AddContent(126, " / ");
                builder.AddContent(127, check.Total);
                builder.AddContent(128, " fields match");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, " ");
                builder.OpenElement(130, "table");
                builder.AddAttribute(131, "class", "table tc-table");
                builder.AddMarkupContent(132, "<thead><tr><th>Field</th><th class=\"num\">From return</th><th class=\"num\">In PDF</th></tr></thead> ");
                builder.OpenElement(133, "tbody");
                foreach (var line in check.Lines)
                {
                    builder.OpenElement(134, "tr");
                    builder.OpenElement(135, "td");
                    builder.AddContent(136, line.Field);
                    builder.CloseElement();
                    builder.OpenElement(137, "td");
                    builder.AddAttribute(138, "class", "num");
                    builder.AddContent(139, line.Expected);
                    builder.CloseElement();
                    builder.OpenElement(140, "td");
                    builder.AddAttribute(141, "class", "num " + (line.Ok ? "gain" : "loss"));
                    builder.AddContent(142, line.Ok ? "✓ found" : "⚠ not found");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // A null view means the first load has not finished, and a single skeleton card stands in
        // for everything below.
        if (_view is null)
        {
            builder.AddMarkupContent(143, "<div class=\"card tx-skeleton\"><div class=\"skeleton\"></div></div>");
        }
        else
        {
            var y = _view;
            var plan = y.Plan;
            // The filed layout needs three things: a past year, the full return detail, and a
            // history entry for the same year. Missing any one falls back to the worked-out
            // layout. The current year always takes the worked-out layout, even with a return
            // imported.
            var filedYear = !y.IsCurrent && _filed is not null ? _history.FirstOrDefault(h => h.Year == y.Year) : null;

            if (filedYear is not null)
            {
                // The year as filed
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "tx-kpis tx-kpis--filed");
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "card card--dark tx-kpi");
                builder.AddMarkupContent(148, "<div class=\"section-label\">Tax for the year, as filed</div> ");
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "tx-kpi__fig");
                builder.AddContent(151, Money.Inr0(filedYear.Tax));
                builder.CloseElement();
                builder.AddMarkupContent(152, " ");
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "tx-kpi__sub");
                // The regime part is left out when the history entry has none. The filed
                // EffectiveRate is a 0 to 1 fraction printed through Pct, which multiplies by 100
                // and caps at 100%, so 0.124 shows "12.4%". The worked-out card instead calls
                // EffectiveRate() on taxable income.
                builder.AddContent(155, filedYear.Regime is { } filedRegime ? (filedRegime == TaxRegimeChoice.New ? "New" : "Old") + " regime · " : "");
                builder.AddContent(156, Pct((double)filedYear.EffectiveRate));
                builder.AddContent(157, " of gross income");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(158, " ");
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "card tx-kpi");
                builder.AddMarkupContent(161, "<div class=\"section-label\">Paid for the year</div> ");
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "tx-kpi__fig num");
                builder.AddContent(164, Money.Inr0(filedYear.Paid));
                builder.CloseElement();
                builder.AddMarkupContent(165, " ");
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "tx-kpi__sub");
                // Withheld is shown as tax taken at source. Advance tax and self-assessment tax
                // are added together as the amount paid by the person.
                builder.AddContent(168, Money.Compact(filedYear.Withheld));
                builder.AddMarkupContent(169, " at source · ");
                builder.AddContent(170, Money.Compact(filedYear.AdvanceTax + filedYear.SelfAssessment));
                builder.AddContent(171, " paid yourself");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(172, " ");
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "card tx-kpi");
                // Refund is tested first, then balance payable. With neither positive, the year
                // reads as settled with a fixed ₹0.
                if (filedYear.Refund > 0)
                {
                    builder.AddMarkupContent(175, "<div class=\"section-label\">Refund</div> ");
                    builder.OpenElement(176, "div");
                    builder.AddAttribute(177, "class", "tx-kpi__fig num gain");
                    builder.AddContent(178, Money.Inr0(filedYear.Refund));
                    builder.CloseElement();
                    builder.AddMarkupContent(179, " ");
                    builder.AddMarkupContent(180, "<div class=\"tx-kpi__sub\">paid more than the year's tax</div>");
                }
                else if (filedYear.BalancePayable > 0)
                {
                    builder.AddMarkupContent(181, "<div class=\"section-label\">Balance payable</div> ");
                    builder.OpenElement(182, "div");
                    builder.AddAttribute(183, "class", "tx-kpi__fig num loss");
                    builder.AddContent(184, Money.Inr0(filedYear.BalancePayable));
                    builder.CloseElement();
                    builder.AddMarkupContent(185, " ");
                    builder.AddMarkupContent(186, "<div class=\"tx-kpi__sub\">still owed on the return</div>");
                }
                else
                {
                    builder.AddMarkupContent(187, "<div class=\"section-label\">Settled</div> ");
                    builder.AddMarkupContent(188, "<div class=\"tx-kpi__fig num\">₹0</div> ");
                    builder.AddMarkupContent(189, "<div class=\"tx-kpi__sub\">nothing owed, nothing refunded</div>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(190, " ");
                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "card--gold tx-kpi tx-next");
                builder.AddMarkupContent(193, "<div class=\"section-label\">Interest and fees</div> ");
                builder.OpenElement(194, "div");
                // The interest figure is tinted as a loss only when positive. At zero the subtitle
                // instead reads as paid on time.
                builder.AddAttribute(195, "class", "tx-kpi__fig num " + (filedYear.Interest > 0 ? "loss" : ""));
                builder.AddContent(196, Money.Inr0(filedYear.Interest));
                builder.CloseElement();
                builder.AddMarkupContent(197, " ");
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "tx-kpi__sub");
                builder.AddContent(200, filedYear.Interest > 0 ? "234A / 234B / 234C / 234F on the return" : "none charged: paid on time");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The year as worked out here
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "tx-kpis");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "card card--dark tx-kpi");
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "section-label");
                // The label covers three cases: the current year (projected), a past year with no
                // return, and a past year with a return but no matching history entry. That last
                // case lands here instead of in the filed layout.
                builder.AddContent(207, y.IsCurrent ? "Tax for the year, projected" : _filed is null ? "Tax for the year" : "Tax as worked out here");
                builder.CloseElement();
                builder.AddMarkupContent(208, " ");
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "tx-kpi__fig");
                builder.AddContent(211, Money.Inr0(plan.TotalTax));
                builder.CloseElement();
                builder.AddMarkupContent(212, " ");
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "tx-kpi__sub");
                // Only TaxRegimeChoice.New reads "New"; any other Chosen value reads "Old".
                builder.AddContent(215, y.Chosen == TaxRegimeChoice.New ? "New" : "Old");
                builder.AddMarkupContent(216, " regime · ");
                builder.AddContent(217, EffectiveRate(plan));
                builder.AddContent(218, " of taxable income");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(219, " ");
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "card tx-kpi");
                builder.AddMarkupContent(222, "<div class=\"section-label\">Paid so far</div> ");
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "tx-kpi__fig num");
                builder.AddContent(225, Money.Inr0(y.Paid));
                builder.CloseElement();
                builder.AddMarkupContent(226, " ");
                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "class", "tx-kpi__sub");
                builder.AddContent(229, "TDS ");
                builder.AddContent(230, Money.Compact(y.Tds));
                builder.AddMarkupContent(231, " · tax paid ");
                builder.AddContent(232, Money.Compact(y.TaxPaid));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(233, " ");
                builder.OpenElement(234, "div");
                builder.AddAttribute(235, "class", "card tx-kpi");
                builder.AddMarkupContent(236, "<div class=\"section-label\">Still to pay</div> ");
                builder.OpenElement(237, "div");
                // Still to pay is red when positive and green otherwise. When more was paid than
                // the tax, the subtitle states the excess: 120000 paid against 100000 reports
                // 20000. Otherwise it explains how the figure is formed.
                builder.AddAttribute(238, "class", "tx-kpi__fig num " + (y.StillToPay > 0 ? "loss" : "gain"));
                builder.AddContent(239, Money.Inr0(y.StillToPay));
                builder.CloseElement();
                builder.AddMarkupContent(240, " ");
                builder.OpenElement(241, "div");
                builder.AddAttribute(242, "class", "tx-kpi__sub");
                builder.AddContent(243, y.Paid > plan.TotalTax ? Money.Compact(y.Paid - plan.TotalTax) + " more than the year's tax" : "the year's tax less TDS and tax paid");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(244, " ");
                builder.OpenElement(245, "div");
                builder.AddAttribute(246, "class", "card--gold tx-kpi tx-next");
                builder.OpenElement(247, "div");
                builder.AddAttribute(248, "class", "section-label");
                builder.AddContent(249, y.IsCurrent ? "Next advance tax" : "Advance tax");
                builder.CloseElement();
                // An upcoming instalment shows its shortfall, due date and cumulative share, so
                // 0.45 prints as "45". With no instalments at all, the card says advance tax was
                // not needed. With instalments but no next one, the last instalment's shortfall
                // says whether the year fell short.
                if (y.NextInstalment is { } next)
                {
                    builder.OpenElement(250, "div");
                    builder.AddAttribute(251, "class", "tx-kpi__fig num");
                    builder.AddContent(252, Money.Inr0(next.Shortfall));
                    builder.CloseElement();
                    builder.AddMarkupContent(253, " ");
                    builder.OpenElement(254, "div");
                    builder.AddAttribute(255, "class", "tx-kpi__sub");
                    builder.AddContent(256, "by ");
                    builder.AddContent(257, next.Due.ToString("d MMM yyyy"));
                    builder.AddMarkupContent(258, " · ");
                    builder.AddContent(259, (next.CumulativeShare * 100m).ToString("0"));
                    builder.AddContent(260, "% of the year's tax");
                    builder.CloseElement();
                }
                else if (y.Instalments.Count == 0)
                {
                    builder.AddMarkupContent(261, "<div class=\"tx-kpi__fig num\">₹0</div> ");
                    builder.AddMarkupContent(262, "<div class=\"tx-kpi__sub\">under ₹10,000 after TDS: none needed</div>");
                }
                else
                {
                    var last = y.Instalments[y.Instalments.Count - 1];
                    builder.OpenElement(263, "div");
                    builder.AddAttribute(264, "class", "tx-kpi__fig num");
                    builder.AddContent(265, Money.Inr0(last.Shortfall));
                    builder.CloseElement();
                    builder.AddMarkupContent(266, " ");
                    builder.OpenElement(267, "div");
                    builder.AddAttribute(268, "class", "tx-kpi__sub");
                    builder.AddContent(269, last.Shortfall > 0 ? "short of the year's advance tax" : "every instalment met");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // How the year went against the return
            if (_review is { } review)
            {
                // Puts each head's figure from the plan, or from the accounts when HadPlan is
                // false, beside the filed figure. The chip and the column header both follow
                // HadPlan.
                builder.OpenElement(270, "div");
                builder.AddAttribute(271, "class", "card tx-review");
                builder.OpenElement(272, "div");
                builder.AddAttribute(273, "class", "tx-cardhead");
                builder.AddMarkupContent(274, "<div class=\"section-label\">How the year went</div> ");
                builder.OpenElement(275, "span");
                builder.AddAttribute(276, "class", "chip");
                builder.AddContent(277, review.HadPlan ? "plan kept during the year" : "no plan was kept: read from the accounts");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(278, " ");
                builder.OpenElement(279, "div");
                builder.AddAttribute(280, "class", "tx-review__cols");
                builder.OpenElement(281, "table");
                builder.AddAttribute(282, "class", "table tx-table");
                builder.OpenElement(283, "thead");
                builder.OpenElement(284, "tr");
                builder.AddMarkupContent(285, "<th></th>");
                builder.OpenElement(286, "th");
                builder.AddAttribute(287, "class", "num");
                builder.AddContent(288, review.HadPlan ? "Planned" : "In accounts");
                builder.CloseElement();
                builder.AddMarkupContent(289, "<th class=\"num\">Filed</th>");
                builder.AddMarkupContent(290, "<th class=\"num\">Difference</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(291, " ");
                builder.OpenElement(292, "tbody");
                foreach (var line in review.Lines)
                {
                    builder.OpenElement(293, "tr");
                    builder.OpenElement(294, "td");
                    builder.AddContent(295, line.Head);
                    builder.CloseElement();
                    builder.AddMarkupContent(296, " ");
                    builder.OpenElement(297, "td");
                    builder.AddAttribute(298, "class", "num");
                    builder.AddContent(299, Money.Inr0(line.Planned));
                    builder.CloseElement();
                    builder.AddMarkupContent(300, " ");
                    builder.OpenElement(301, "td");
                    builder.AddAttribute(302, "class", "num");
                    builder.AddContent(303, Money.Inr0(line.Filed));
                    builder.CloseElement();
                    builder.AddMarkupContent(304, " ");
                    builder.OpenElement(305, "td");
                    // A positive difference is tinted as a loss and a negative one as a gain. Zero
                    // prints a dash instead of a signed amount.
                    builder.AddAttribute(306, "class", "num " + (line.Difference > 0 ? "loss" : line.Difference < 0 ? "gain" : ""));
                    builder.AddContent(307, line.Difference == 0 ? "—" : Money.Signed(line.Difference));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(308, " ");
                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "class", "tx-insights");
                // Each insight fragment becomes its own region. The repeated sequence numbers
                // (311, then 318 for next-year insights) therefore keep the diff positional within
                // the list.
                foreach (var insight in review.Insights)
                    builder.AddContent(311, Insight(insight));
                if (review.NextYear.Count > 0)
                {
                    builder.AddMarkupContent(317, "<div class=\"section-label tx-insights__next\">For next year</div>");
                    foreach (var insight in review.NextYear)
                        builder.AddContent(318, Insight(insight));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!y.IsCurrent)
            {
                // A past year without a comparison gets a prompt to import its return. A current
                // year without one shows nothing here.
                builder.OpenElement(324, "div");
                builder.AddAttribute(325, "class", "card tx-filehint");
                builder.OpenComponent<Icon>(326);
                builder.AddComponentParameter(327, "Name", "file-text");
                builder.AddComponentParameter(328, "Size", 18d);
                builder.CloseComponent();
                builder.AddMarkupContent(329, " ");
                builder.AddMarkupContent(330, "<span>Filed this year's return? Import its ITR JSON to see how the year went against the plan, and what to change next year.</span> ");
                builder.OpenElement(331, "button");
                builder.AddAttribute(332, "class", "btn btn--accent");
                builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync("Choose an ITR e-filing JSON")));
                builder.AddAttribute(334, "disabled", _busy);
                builder.AddContent(335, "Import ITR JSON");
                builder.CloseElement();
                builder.CloseElement();
            }

            // A filed year replaces the regime, advance-tax, heads, lines and computation cards
            // with two cards read from the return: where tax was paid and which deductions were
            // claimed.
            if (filedYear is not null && _filed is { } filedDetail)
            {
                // Where the tax was paid, and the deductions claimed
                builder.OpenElement(336, "div");
                builder.AddAttribute(337, "class", "tx-grid");
                builder.OpenElement(338, "div");
                builder.AddAttribute(339, "class", "card tx-paid");
                builder.OpenElement(340, "div");
                builder.AddAttribute(341, "class", "tx-cardhead");
                builder.AddMarkupContent(342, "<div class=\"section-label\">Where the tax was paid</div>");
                builder.OpenElement(343, "span");
                builder.AddAttribute(344, "class", "tx-cardhead__aside");
                builder.AddContent(345, Money.Inr0(filedYear.Paid));
                builder.AddContent(346, " in all");
                builder.CloseElement();
                builder.CloseElement();
                (string Name, decimal Amount, string Note)[] paidRows =
                [
                    ("TDS", filedYear.Tds, "deducted at source by the employer, banks and others"),
                    ("TCS", filedYear.Tcs, "collected at source on spending abroad and other purchases"),
                    ("Advance tax", filedYear.AdvanceTax, "paid in instalments during the year"),
                    ("Self-assessment", filedYear.SelfAssessment, "paid after the year, before filing"),
                ];
                // Rows at zero or below are skipped. Each bar is the row's share of total paid:
                // 90000 of TDS out of 120000 paid draws 75%. A zero total draws an empty bar.
                foreach (var (name, amount, note) in paidRows)
                {
                    if (amount <= 0) continue;
                    builder.OpenElement(347, "div");
                    builder.AddAttribute(348, "class", "tx-paidrow");
                    builder.AddAttribute(349, "data-paid", name);
                    builder.OpenElement(350, "span");
                    builder.AddAttribute(351, "class", "tx-paidrow__label");
                    builder.OpenElement(352, "b");
                    builder.AddContent(353, name);
                    builder.CloseElement();
                    builder.OpenElement(354, "small");
                    builder.AddContent(355, note);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(356, " ");
                    builder.OpenElement(357, "span");
                    builder.AddAttribute(358, "class", "tx-inst__bar");
                    builder.OpenElement(359, "i");
                    builder.AddAttribute(360, "style", "width:" + Pct(filedYear.Paid > 0 ? (double)(amount / filedYear.Paid) : 0d));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(361, " ");
                    builder.OpenElement(362, "span");
                    builder.AddAttribute(363, "class", "num tx-paidrow__amt");
                    builder.AddContent(364, Money.Inr0(amount));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // When total paid is zero or below, a note says the return records no tax paid.
                if (filedYear.Paid <= 0)
                    builder.AddMarkupContent(365, "<p class=\"tc-none\">The return records no tax paid for the year.</p>");
                // Interest and fees are already inside the paid figures here; this note only calls
                // out how much of them they were.
                if (filedYear.Interest > 0)
                {
                    builder.OpenElement(366, "p");
                    builder.AddAttribute(367, "class", "tc-note");
                    builder.OpenElement(368, "b");
                    builder.AddAttribute(369, "class", "loss");
                    builder.AddContent(370, Money.Inr0(filedYear.Interest));
                    builder.CloseElement();
                    builder.AddContent(371, " of it went in interest and fees for paying late or short.");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(372, " ");

                builder.OpenElement(373, "div");
                builder.AddAttribute(374, "class", "card tx-claimed");
                builder.OpenElement(375, "div");
                builder.AddAttribute(376, "class", "tx-cardhead");
                builder.AddMarkupContent(377, "<div class=\"section-label\">Deductions claimed</div>");
                builder.OpenElement(378, "span");
                builder.AddAttribute(379, "class", "tx-cardhead__aside");
                builder.AddContent(380, Money.Inr0(filedDetail.TotalDeductions));
                builder.AddContent(381, " under Chapter VI-A");
                builder.CloseElement();
                builder.CloseElement();
                // An empty list gets text that depends on the regime; under the new regime it
                // explains why so little can appear.
                if (filedDetail.Deductions.Count == 0)
                {
                    builder.OpenElement(382, "p");
                    builder.AddAttribute(383, "class", "tc-none");
                    builder.AddContent(384, filedYear.Regime == TaxRegimeChoice.New
                        ? "None: under the new regime only the employer's NPS contribution (80CCD(2)) counts."
                        : "The return claims no Chapter VI-A deductions.");
                    builder.CloseElement();
                }
                // Largest claims come first. The cap comes from the old-regime table, and a
                // section missing from it gets 0 from GetValueOrDefault, which hides both the cap
                // text and the bar fill. Example: a cap of 150000 with 100000 claimed shows the
                // unused 50000 and a 66.7% bar. With 200000 claimed it says used in full, and
                // Math.Min holds the bar at 100%.
                foreach (var deduction in filedDetail.Deductions.OrderByDescending(x => x.Amount))
                {
                    var cap = IndiaTaxRules.OldCaps.GetValueOrDefault(deduction.Section);
                    builder.OpenElement(385, "div");
                    builder.AddAttribute(386, "class", "tx-paidrow");
                    builder.AddAttribute(387, "data-section", deduction.Section);
                    builder.OpenElement(388, "span");
                    builder.AddAttribute(389, "class", "tx-paidrow__label");
                    builder.OpenElement(390, "b");
                    builder.AddContent(391, deduction.Section);
                    builder.CloseElement();
                    if (cap > 0)
                    {
                        builder.OpenElement(392, "small");
                        builder.AddContent(393, "of ");
                        builder.AddContent(394, Money.Compact(cap));
                        builder.AddContent(395, " allowed");
                        builder.AddContent(396, deduction.Amount >= cap ? " · used in full" : " · " + Money.Compact(cap - deduction.Amount) + " unused");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(397, " ");
                    builder.OpenElement(398, "span");
                    builder.AddAttribute(399, "class", "tx-inst__bar");
                    if (cap > 0)
                    {
                        builder.OpenElement(400, "i");
                        builder.AddAttribute(401, "style", "width:" + Pct((double)Math.Min(1m, deduction.Amount / cap)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(402, " ");
                    builder.OpenElement(403, "span");
                    builder.AddAttribute(404, "class", "num tx-paidrow__amt");
                    builder.AddContent(405, Money.Inr0(deduction.Amount));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Regimes side by side, and advance tax
                builder.OpenElement(406, "div");
                builder.AddAttribute(407, "class", "tx-grid");
                builder.OpenElement(408, "div");
                builder.AddAttribute(409, "class", "card tx-regimes");
                builder.OpenElement(410, "div");
                builder.AddAttribute(411, "class", "tx-cardhead");
                builder.AddMarkupContent(412, "<div class=\"section-label\">Regime</div>");
                // The link back to automatic choice appears only when the person chose a regime.
                // SetRegimeAsync(null) clears that choice.
                if (y.ChosenByPerson)
                {
                    builder.OpenElement(413, "button");
                    builder.AddAttribute(414, "class", "tx-link");
                    builder.AddAttribute(415, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRegimeAsync(null)));
                    builder.AddContent(416, "use the cheaper one");
                    builder.CloseElement();
                }
                builder.CloseElement();
                // New is drawn before Old. A card is marked on when its regime equals Chosen. The
                // Cheaper card gets a chip with the absolute gap: New at 80000 and Old at 95000
                // put 15000 on the New card.
                foreach (var computation in new[] { y.New, y.Old })
                {
                    var isChosen = computation.Regime == y.Chosen;
                    builder.OpenElement(417, "div");
                    builder.AddAttribute(418, "class", "tx-regime " + (isChosen ? "tx-regime--on" : ""));
                    builder.AddAttribute(419, "data-regime", computation.Regime);
                    builder.OpenElement(420, "div");
                    builder.AddAttribute(421, "class", "tx-regime__top");
                    builder.OpenElement(422, "b");
                    builder.AddContent(423, computation.Regime == TaxRegimeChoice.New ? "New regime" : "Old regime");
                    builder.CloseElement();
                    if (computation.Regime == y.Cheaper)
                    {
                        builder.OpenElement(424, "span");
                        builder.AddAttribute(425, "class", "chip chip--good");
                        builder.AddContent(426, "cheaper by ");
                        builder.AddContent(427, Money.Compact(Math.Abs(y.New.TotalTax - y.Old.TotalTax)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(428, " ");
                    builder.OpenElement(429, "div");
                    builder.AddAttribute(430, "class", "tx-regime__fig num");
                    builder.AddContent(431, Money.Inr0(computation.TotalTax));
                    builder.CloseElement();
                    builder.AddMarkupContent(432, " ");
                    builder.OpenElement(433, "div");
                    builder.AddAttribute(434, "class", "tx-regime__sub");
                    builder.AddContent(435, "taxable ");
                    builder.AddContent(436, Money.Compact(computation.TotalIncome));
                    builder.AddContent(437, computation.Deductions > 0 ? " · deductions " + Money.Compact(computation.Deductions) : "");
                    builder.CloseElement();
                    // The chosen card shows a static Using label. The other card gets a button
                    // storing its regime, and the loop variable is fresh per iteration, so each
                    // button sends its own regime.
                    if (isChosen)
                    {
                        builder.AddMarkupContent(438, "<span class=\"tx-regime__using\">Using</span>");
                    }
                    else
                    {
                        builder.OpenElement(439, "button");
                        builder.AddAttribute(440, "class", "btn tx-regime__use");
                        builder.AddAttribute(441, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRegimeAsync(computation.Regime)));
                        builder.AddContent(442, "Use this");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.AddMarkupContent(443, "<p class=\"tc-note\">The new regime is the default. A salaried person chooses each year when filing; with business income the old regime can be chosen only once.</p>");
                builder.CloseElement();
                builder.AddMarkupContent(444, " ");

                builder.OpenElement(445, "div");
                builder.AddAttribute(446, "class", "card tx-advance");
                builder.OpenElement(447, "div");
                builder.AddAttribute(448, "class", "tx-cardhead");
                builder.AddMarkupContent(449, "<div class=\"section-label\">Advance tax</div>");
                builder.OpenElement(450, "span");
                builder.AddAttribute(451, "class", "tx-cardhead__aside");
                // Advance tax covers what TDS leaves, and Math.Max keeps it from going below zero:
                // tax of 80000 with 100000 of TDS shows 0.
                builder.AddContent(452, Money.Inr0(Math.Max(0m, plan.TotalTax - y.Tds)));
                builder.AddContent(453, " after TDS");
                builder.CloseElement();
                builder.CloseElement();
                if (y.Instalments.Count == 0)
                {
                    builder.AddMarkupContent(454, "<p class=\"tc-none\">The tax left after TDS is under ₹10,000, so no advance tax is due. Anything still owed is paid when filing.</p>");
                }
                else
                {
                    foreach (var inst in y.Instalments)
                    {
                        // Past-ness is measured against the view's AsOf date, not the clock. The
                        // next instalment is bolded when it equals NextInstalment.
                        var past = inst.Due < y.AsOf;
                        builder.OpenElement(455, "div");
                        builder.AddAttribute(456, "class", "tx-inst " + (past ? "tx-inst--past" : "") + " " + (inst == y.NextInstalment ? "tx-inst--next" : ""));
                        builder.OpenElement(457, "span");
                        builder.AddAttribute(458, "class", "tx-inst__date");
                        builder.AddContent(459, inst.Due.ToString("d MMM"));
                        builder.CloseElement();
                        builder.AddMarkupContent(460, " ");
                        builder.OpenElement(461, "span");
                        builder.AddAttribute(462, "class", "tx-inst__pct num");
                        builder.AddContent(463, (inst.CumulativeShare * 100m).ToString("0"));
                        builder.AddContent(464, "%");
                        builder.CloseElement();
                        builder.AddMarkupContent(465, " ");
                        builder.OpenElement(466, "span");
                        builder.AddAttribute(467, "class", "tx-inst__bar");
                        builder.OpenElement(468, "i");
                        // The bar shows the amount paid against the amount due by that date,
                        // capped at full, and a zero amount due draws it full. Example: 30000 paid
                        // of 45000 due draws 66.7%.
                        builder.AddAttribute(469, "style", "width:" + Pct(inst.DueByThen > 0 ? (double)Math.Min(1m, inst.PaidByThen / inst.DueByThen) : 1d));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(470, " ");
                        builder.OpenElement(471, "span");
                        builder.AddAttribute(472, "class", "tx-inst__due num");
                        builder.AddContent(473, Money.Compact(inst.DueByThen));
                        builder.CloseElement();
                        builder.AddMarkupContent(474, " ");
                        builder.OpenElement(475, "span");
                        // A shortfall on a past date is a red "short" and on a future date an
                        // uncoloured "to pay". No shortfall shows a green "met".
                        builder.AddAttribute(476, "class", "tx-inst__st " + (inst.Shortfall > 0 ? past ? "loss" : "" : "gain"));
                        builder.AddContent(477, inst.Shortfall > 0 ? (past ? "short " : "to pay ") + Money.Compact(inst.Shortfall) : "met");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.AddMarkupContent(478, "<p class=\"tc-note\">Tax on a capital gain counts from the instalment after the sale. Payments are read from debits filed under <b>Taxes › Income tax</b>; TDS from your own lines below.</p>");
                }
                builder.CloseElement();
                builder.CloseElement();

                // Income and gains, head by head
                builder.OpenElement(479, "div");
                builder.AddAttribute(480, "class", "card tx-heads");
                builder.OpenElement(481, "div");
                builder.AddAttribute(482, "class", "tx-cardhead");
                builder.AddMarkupContent(483, "<div class=\"section-label\">Income and gains</div> ");
                builder.OpenElement(484, "span");
                builder.AddAttribute(485, "class", "tx-cardhead__aside");
                // The aside states the period. The current year runs to AsOf with a projected year
                // end; a past year shows its full start and end dates.
                builder.AddContent(486, y.IsCurrent
                    ? $"to {y.AsOf:d MMM} · year end projected"
                    : $"{y.Year.Start:d MMM yyyy} to {y.Year.End:d MMM yyyy}");
                builder.CloseElement();
                builder.CloseElement();
                // The empty note sits above the header row, which is drawn even when there are no
                // heads.
                if (y.Heads.Count == 0)
                    builder.AddMarkupContent(487, "<p class=\"tc-none\">Nothing in this year yet. Credits filed under Salary, Interest, Dividends, Rental income or Business, and sales in your broker accounts, appear here.</p>");
                builder.OpenElement(488, "div");
                builder.AddAttribute(489, "class", "tx-headlist");
                builder.OpenElement(490, "div");
                builder.AddAttribute(491, "class", "tx-headrow tx-headrow--labels");
                builder.AddMarkupContent(492, "<span></span>");
                builder.AddMarkupContent(493, "<span>Head</span>");
                builder.AddMarkupContent(494, "<span class=\"num\">So far</span>");
                builder.OpenElement(495, "span");
                builder.AddAttribute(496, "class", "num");
                builder.AddContent(497, y.IsCurrent ? "Year end" : "");
                builder.CloseElement();
                builder.AddMarkupContent(498, "<span></span>");
                builder.CloseElement();
                // Each head is a button row. Its expanded state is read from _open on every render
                // and reported through aria-expanded.
                foreach (var head in y.Heads)
                {
                    var open = _open.Contains(head.Head);
                    builder.OpenElement(499, "button");
                    builder.AddAttribute(500, "type", "button");
                    builder.AddAttribute(501, "class", "tx-headrow");
                    builder.AddAttribute(502, "data-head", head.Head);
                    builder.AddAttribute(503, "aria-expanded", open ? "true" : "false");
                    builder.AddAttribute(504, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(head.Head)));
                    builder.OpenElement(505, "span");
                    builder.AddAttribute(506, "class", "tx-headrow__ic");
                    builder.OpenComponent<Icon>(507);
                    builder.AddComponentParameter(508, "Name", HeadIcon(head.Head));
                    builder.AddComponentParameter(509, "Size", 15d);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(510, " ");
                    builder.OpenElement(511, "span");
                    builder.AddAttribute(512, "class", "tx-headrow__name");
                    builder.OpenElement(513, "b");
                    builder.AddContent(514, HeadName(head.Head));
                    builder.CloseElement();
                    builder.OpenElement(515, "i");
                    builder.AddContent(516, HeadNote(head.Head));
                    builder.AddMarkupContent(517, " · ");
                    builder.AddContent(518, head.Items.Count);
                    builder.AddContent(519, " ");
                    builder.AddContent(520, head.Items.Count == 1 ? "item" : "items");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(521, " ");
                    builder.OpenElement(522, "span");
                    builder.AddAttribute(523, "class", "num " + (head.SoFar < 0 ? "loss" : ""));
                    builder.AddContent(524, Money.Inr0(head.SoFar));
                    builder.CloseElement();
                    builder.AddMarkupContent(525, " ");
                    builder.OpenElement(526, "span");
                    builder.AddAttribute(527, "class", "num tx-headrow__proj");
                    builder.AddAttribute(528, "title", head.Basis);
                    // The projection basis goes into the tooltip for every year, but the projected
                    // amount prints only for the current year.
                    builder.AddContent(529, y.IsCurrent ? Money.Inr0(head.Projected) : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(530, " ");
                    builder.OpenElement(531, "span");
                    builder.AddAttribute(532, "class", "tx-headrow__chev");
                    builder.OpenComponent<Icon>(533);
                    builder.AddComponentParameter(534, "Name", open ? "chevron-up" : "chevron-down");
                    builder.AddComponentParameter(535, "Size", 14d);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Closed heads stop here, and their items are not rendered at all.
                    if (!open) continue;

                    builder.OpenElement(536, "div");
                    builder.AddAttribute(537, "class", "tx-items");
                    // The basis line repeats the tooltip text for readers on touch screens, and it
                    // shows only when the head has a basis.
                    if (head.Basis is { } basis)
                    {
                        builder.OpenElement(538, "p");
                        builder.AddAttribute(539, "class", "tx-items__basis");
                        builder.AddContent(540, "Year end: ");
                        builder.AddContent(541, basis);
                        builder.AddContent(542, ".");
                        builder.CloseElement();
                    }
                    foreach (var it in head.Items)
                    {
                        builder.OpenElement(543, "div");
                        // An item whose Counted differs from its Amount is dimmed and shows the
                        // counted figure under the amount.
                        builder.AddAttribute(544, "class", "tx-item " + (it.Counted != it.Amount ? "tx-item--treated" : ""));
                        builder.AddAttribute(545, "data-key", it.Key);
                        builder.OpenElement(546, "span");
                        builder.AddAttribute(547, "class", "tx-item__date num");
                        builder.AddContent(548, it.Date.ToString("d MMM"));
                        builder.CloseElement();
                        builder.AddMarkupContent(549, " ");
                        builder.OpenElement(550, "span");
                        builder.AddAttribute(551, "class", "tx-item__what");
                        builder.OpenElement(552, "b");
                        builder.AddContent(553, it.Title);
                        builder.CloseElement();
                        builder.OpenElement(554, "i");
                        builder.AddContent(555, it.Detail);
                        builder.CloseElement();
                        if (it.Treatment is { } treatment)
                        {
                            builder.OpenElement(556, "em");
                            builder.AddAttribute(557, "class", "chip chip--warn");
                            builder.AddContent(558, treatment);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(559, " ");
                        builder.OpenElement(560, "span");
                        builder.AddAttribute(561, "class", "tx-item__amt num " + (it.Amount < 0 ? "loss" : ""));
                        builder.AddContent(562, Money.Inr0(it.Amount));
                        if (it.Counted != it.Amount)
                        {
                            builder.OpenElement(563, "small");
                            builder.AddContent(564, "counts ");
                            builder.AddContent(565, Money.Inr0(it.Counted));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(566, " ");
                        builder.OpenElement(567, "span");
                        builder.AddAttribute(568, "class", "tx-item__acts");
                        // The actions depend on which id the item carries, tested in order: a bank
                        // transaction id, then a sale id outside the Dividends head, then a user
                        // line id. An item that matches an earlier test never gets the later
                        // actions.
                        if (it.TransactionId is { } txId)
                        {
                            builder.OpenElement(569, "button");
                            builder.AddAttribute(570, "class", "tx-link");
                            // The flag is true when the item has no treatment, so the button marks
                            // it not taxable. When the item has a treatment the flag is false, so
                            // the item counts again.
                            builder.AddAttribute(571, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNotTaxableAsync(txId, it.Treatment == null)));
                            builder.AddContent(572, it.Treatment == null ? "Not taxable" : "Count it");
                            builder.CloseElement();
                            builder.AddMarkupContent(573, " ");
                            builder.OpenElement(574, "a");
                            builder.AddAttribute(575, "class", "tx-link");
                            // The title is escaped for the query string, so "Rent from flat"
                            // becomes transactions?q=Rent%20from%20flat.
                            builder.AddAttribute(576, "href", "transactions?q=" + Uri.EscapeDataString(it.Title));
                            builder.AddContent(577, "Recategorise");
                            builder.CloseElement();
                        }
                        else if (it.SecurityTransactionId is { } saleId && head.Head != TaxHead.Dividends)
                        {
                            // Any treatment on a sale is handled as an exemption. With none, the
                            // dialog opens; with one, the button clears it.
                            if (it.Treatment == null)
                            {
                                builder.OpenElement(578, "button");
                                builder.AddAttribute(579, "class", "tx-link");
                                builder.AddAttribute(580, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExempt(it)));
                                builder.AddMarkupContent(581, "Exempt…");
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(582, "button");
                                builder.AddAttribute(583, "class", "tx-link");
                                builder.AddAttribute(584, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearExemptAsync(saleId)));
                                builder.AddContent(585, "Remove exemption");
                                builder.CloseElement();
                            }
                            // Flipping needs both the fund flag and a security id. The label names
                            // the kind the fund would become, given the head it sits under now.
                            if (it.IsFund && it.SecurityId is { } secId)
                            {
                                builder.OpenElement(586, "button");
                                builder.AddAttribute(587, "class", "tx-link");
                                builder.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipFundAsync(secId, head.Head)));
                                builder.AddContent(589, head.Head is TaxHead.EquityShort or TaxHead.EquityLong ? "It's a debt fund" : "It's an equity fund");
                                builder.CloseElement();
                            }
                        }
                        else if (it.AdjustmentId is { } adjId)
                        {
                            builder.OpenElement(590, "button");
                            builder.AddAttribute(591, "class", "tx-link");
                            builder.AddAttribute(592, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAdjustmentAsync(adjId)));
                            builder.AddContent(593, "Remove");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(594, " ");
                builder.AddMarkupContent(595, "<p class=\"tc-note\"> Salary, interest, dividends and rent come from the categories of your credits: file one credit under <b>Salary</b> in Transactions, choose “every transaction like this”, and the same employer's credits follow. A bank credit is what was paid in after TDS — add the TDS from your payslips or Form 26AS as a line, so the year counts the gross. </p>");
                builder.CloseElement();

                // Your lines, deductions and the computation
                builder.OpenElement(596, "div");
                builder.AddAttribute(597, "class", "tx-grid");
                builder.OpenElement(598, "div");
                builder.AddAttribute(599, "class", "card tx-lines");
                builder.OpenElement(600, "div");
                builder.AddAttribute(601, "class", "tx-cardhead");
                builder.AddMarkupContent(602, "<div class=\"section-label\">Your lines</div> ");
                builder.OpenElement(603, "button");
                builder.AddAttribute(604, "class", "btn tx-add");
                builder.AddAttribute(605, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLine));
                builder.OpenComponent<Icon>(606);
                builder.AddComponentParameter(607, "Name", "plus");
                builder.AddComponentParameter(608, "Size", 13d);
                builder.CloseComponent();
                builder.AddContent(609, " Add a line");
                builder.CloseElement();
                builder.CloseElement();
                // The user's lines are listed whatever their kind, each with its own Remove. The
                // empty note shows only when there are none.
                if (y.Adjustments.Count == 0)
                    builder.AddMarkupContent(610, "<p class=\"tc-none\">TDS from payslips or Form 26AS, salary paid elsewhere, a deduction, tax paid from another account: add it here.</p>");
                foreach (var adjustment in y.Adjustments)
                {
                    builder.OpenElement(611, "div");
                    builder.AddAttribute(612, "class", "tx-line");
                    builder.AddAttribute(613, "data-adjustment", adjustment.Id);
                    builder.OpenElement(614, "span");
                    builder.AddAttribute(615, "class", "chip");
                    builder.AddContent(616, KindLabel(adjustment));
                    builder.CloseElement();
                    builder.AddMarkupContent(617, " ");
                    builder.OpenElement(618, "span");
                    builder.AddAttribute(619, "class", "tx-line__label");
                    builder.AddContent(620, adjustment.Label);
                    builder.AddContent(621, adjustment.Date is { } date ? " · " + date.ToString("d MMM yyyy") : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(622, " ");
                    builder.OpenElement(623, "span");
                    builder.AddAttribute(624, "class", "num");
                    builder.AddContent(625, Money.Inr0(adjustment.Amount));
                    builder.CloseElement();
                    builder.AddMarkupContent(626, " ");
                    builder.OpenElement(627, "button");
                    builder.AddAttribute(628, "class", "tx-link");
                    builder.AddAttribute(629, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAdjustmentAsync(adjustment.Id)));
                    builder.AddContent(630, "Remove");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(631, "<div class=\"section-label tx-lines__ded\">Deductions (old regime)</div>");
                // The empty note tests AutoDeductions and Projected.Deductions, while the rows
                // below come from the old-regime computation's DeductionLines. DeductionSource
                // supplies each row's source text.
                if (y.AutoDeductions.Count == 0 && y.Projected.Deductions.Count == 0)
                    builder.AddMarkupContent(632, "<p class=\"tc-none\">None found. Add 80C, 80D or others as lines; they count only under the old regime.</p>");
                foreach (var line in y.Old.DeductionLines)
                {
                    builder.OpenElement(633, "div");
                    builder.AddAttribute(634, "class", "tx-line");
                    builder.OpenElement(635, "span");
                    builder.AddAttribute(636, "class", "chip");
                    builder.AddContent(637, line.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(638, " ");
                    builder.OpenElement(639, "span");
                    builder.AddAttribute(640, "class", "tx-line__label");
                    builder.AddContent(641, DeductionSource(y, line.Label));
                    builder.AddContent(642, line.Note is { } lineNote ? " · " + lineNote : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(643, " ");
                    builder.OpenElement(644, "span");
                    builder.AddAttribute(645, "class", "num");
                    builder.AddContent(646, Money.Inr0(line.Amount));
                    builder.CloseElement();
                    builder.AddMarkupContent(647, " <span></span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(648, " ");

                builder.OpenElement(649, "div");
                builder.AddAttribute(650, "class", "card tx-calc");
                builder.OpenElement(651, "div");
                builder.AddAttribute(652, "class", "tx-cardhead");
                builder.AddMarkupContent(653, "<div class=\"section-label\">How the tax is worked out</div>");
                builder.OpenElement(654, "span");
                builder.AddAttribute(655, "class", "tx-cardhead__aside");
                builder.AddContent(656, y.Chosen == TaxRegimeChoice.New ? "new" : "old");
                builder.AddContent(657, " regime");
                builder.AddContent(658, y.IsCurrent ? " · year end" : "");
                builder.CloseElement();
                builder.CloseElement();
                // With steps present, an Income row is drawn first so that the rows add up: Income
                // is gross total less the sum of the steps. Example: a gross of 900000 with one
                // step of −50000 shows Income 950000, the step −50000, then gross 900000.
                if (plan.Steps.Count > 0)
                {
                    builder.AddContent(659, CalcRow("Income", plan.GrossTotalIncome - plan.Steps.Sum(st => st.Amount)));
                    foreach (var step in plan.Steps)
                        builder.AddContent(660, CalcRow(step.Label, step.Amount, muted: true));
                }
                builder.AddContent(661, CalcRow("Gross total income", plan.GrossTotalIncome));
                // Deductions and the rebate are shown negated so they read as reductions. Optional
                // lines appear only when positive, while slab tax, cess and the totals always
                // print.
                if (plan.Deductions > 0)
                    builder.AddContent(662, CalcRow("Deductions", -plan.Deductions));
                builder.AddContent(663, CalcRow("Taxable income", plan.TotalIncome, strong: true));
                builder.AddMarkupContent(664, " ");
                builder.AddContent(665, CalcRow("Slab tax on " + Money.Compact(plan.NormalIncome), plan.SlabTax));
                if (plan.EquityStcgTax > 0)
                    builder.AddContent(666, CalcRow("Equity short-term gains at 20%", plan.EquityStcgTax));
                // The equity long-term row also shows when no tax is due but some gain was
                // exempted, so the free slice is visible.
                if (plan.EquityLtcgTax > 0 || plan.EquityLtcgExempted > 0)
                    builder.AddContent(667, CalcRow("Equity long-term at 12.5% (first " + Money.Compact(plan.EquityLtcgExempted) + " free)", plan.EquityLtcgTax));
                if (plan.OtherLtcgTax > 0)
                    builder.AddContent(668, CalcRow("Other long-term gains at 12.5%", plan.OtherLtcgTax));
                if (plan.Rebate > 0)
                    builder.AddContent(669, CalcRow("Rebate (old 87A, new section 156)", -plan.Rebate));
                if (plan.Surcharge > 0)
                    builder.AddContent(670, CalcRow("Surcharge", plan.Surcharge));
                builder.AddContent(671, CalcRow("Health and education cess, 4%", plan.Cess));
                builder.AddMarkupContent(672, " ");
                builder.AddContent(673, CalcRow("Tax for the year", plan.TotalTax, strong: true));
                // A capital loss the year could not absorb gets a note below the total.
                if (plan.UnabsorbedLoss > 0)
                {
                    builder.OpenElement(674, "p");
                    builder.AddAttribute(675, "class", "tc-note");
                    builder.AddContent(676, Money.Inr0(plan.UnabsorbedLoss));
                    builder.AddContent(677, " of capital loss is left over: file the return on time to carry it forward eight years.");
                    builder.CloseElement();
                }
                builder.AddMarkupContent(678, "<p class=\"tc-note\">Under the Income-tax Act 2025 from April 2026; rates as in the Finance Act 2025 and the July 2024 capital-gains changes. A guide, not advice: check against your return.</p>");
                builder.CloseElement();
                builder.CloseElement();
            }

            // The filed return itself
            if (_filed is { } d2)
            {
                // The filed-return card shows for any year with an imported return, current or
                // past, below the other cards.
                builder.OpenElement(679, "div");
                builder.AddAttribute(680, "class", "card tc-detail");
                builder.OpenElement(681, "div");
                builder.AddAttribute(682, "class", "tc-detail__head");
                builder.OpenElement(683, "div");
                builder.OpenElement(684, "div");
                builder.AddAttribute(685, "class", "tc-detail__title");
                builder.AddMarkupContent(686, "Filed return · ");
                builder.AddContent(687, new FinancialYear(d2.AssessmentYearStart - 1).TaxLabel);
                builder.CloseElement();
                builder.AddMarkupContent(688, " ");
                builder.OpenElement(689, "div");
                builder.AddAttribute(690, "class", "tc-detail__meta");
                builder.AddContent(691, FormLabel(d2.FormType));
                builder.AddContent(692, RegimeLabel(d2.Regime) is { } regimeLabel ? " · " + regimeLabel : "");
                builder.AddMarkupContent(693, " · ");
                builder.AddContent(694, d2.AssesseeName);
                builder.AddContent(695, d2.Pan == null ? "" : " · " + d2.Pan);
                builder.AddContent(696, d2.FiledOn is { } filedOn ? " · filed " + filedOn.ToString("dd MMM yyyy") : "");
                builder.AddContent(697, d2.AckNumber == null ? "" : " · ack " + d2.AckNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(698, " ");
                builder.OpenElement(699, "div");
                builder.AddAttribute(700, "class", "tc-detail__headright");
                // The PDF chip appears only when the last cross-check found a return for this same
                // assessment year.
                if (_pdfCheck is { ReturnFound: true } pdf && pdf.AssessmentYearStart == d2.AssessmentYearStart)
                {
                    builder.OpenElement(701, "span");
                    builder.AddAttribute(702, "class", "chip " + (pdf.AllMatched ? "chip--good" : "chip--warn"));
                    builder.AddContent(703, pdf.AllMatched ? "✓" : "⚠");
                    builder.AddContent(704, " PDF: ");
                    builder.AddContent(705, pdf.Matched);
                    builder.AddContent(706, " / ");
                    builder.AddContent(707, pdf.Total);
                    builder.AddContent(708, " match");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(709, " ");
                builder.OpenElement(710, "div");
                builder.AddAttribute(711, "class", "tc-cols");
                builder.OpenElement(712, "div");
                builder.AddAttribute(713, "class", "tc-col");
                builder.AddMarkupContent(714, "<div class=\"section-label\">Income heads</div> ");
                builder.AddContent(715, Row("Salary", d2.SalaryIncome));
                builder.AddMarkupContent(716, " ");
                builder.AddContent(717, Row("House property", d2.HousePropertyIncome));
                builder.AddMarkupContent(718, " ");
                builder.AddContent(719, Row("Short-term capital gains", d2.ShortTermCapitalGains));
                builder.AddMarkupContent(720, " ");
                builder.AddContent(721, Row("Long-term capital gains", d2.LongTermCapitalGains));
                // Business income prints only when non-zero. The other heads always print, even at
                // zero.
                if (d2.BusinessProfessionIncome != 0)
                    builder.AddContent(722, Row("Business / profession", d2.BusinessProfessionIncome));
                builder.AddContent(723, Row("Other sources", d2.OtherSourcesIncome));
                builder.AddMarkupContent(724, " ");
                builder.AddContent(725, Row("Gross total income", d2.GrossTotalIncome, strong: true));
                builder.CloseElement();
                builder.AddMarkupContent(726, " ");
                builder.OpenElement(727, "div");
                builder.AddAttribute(728, "class", "tc-col");
                builder.AddMarkupContent(729, "<div class=\"section-label\">Settlement</div> ");
                builder.AddContent(730, Row("Deductions", d2.TotalDeductions));
                builder.AddMarkupContent(731, " ");
                builder.AddContent(732, Row("Taxable income", d2.TotalIncome, strong: true));
                builder.AddMarkupContent(733, " ");
                builder.AddContent(734, Row("Tax and interest", d2.TotalTaxAndInterest));
                builder.AddMarkupContent(735, " ");
                // The figure in this row is TDS, TCS and advance tax together. Self-assessment tax
                // follows on its own row when positive.
                builder.AddContent(736, Row("TDS + advance tax", d2.Tds + d2.Tcs + d2.AdvanceTax));
                if (d2.SelfAssessmentTax > 0)
                    builder.AddContent(737, Row("Self-assessment tax", d2.SelfAssessmentTax));
                // The outcome uses the same order as the filed KPI card: refund first, then
                // balance payable, else settled.
                if (d2.RefundDue > 0)
                {
                    builder.OpenElement(738, "div");
                    builder.AddAttribute(739, "class", "tc-outcome tc-outcome--refund");
                    builder.AddMarkupContent(740, "<span>Refund</span>");
                    builder.OpenElement(741, "span");
                    builder.AddAttribute(742, "class", "num");
                    builder.AddContent(743, Money.Inr0(d2.RefundDue));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (d2.BalancePayable > 0)
                {
                    builder.OpenElement(744, "div");
                    builder.AddAttribute(745, "class", "tc-outcome tc-outcome--due");
                    builder.AddMarkupContent(746, "<span>Balance payable</span>");
                    builder.OpenElement(747, "span");
                    builder.AddAttribute(748, "class", "num");
                    builder.AddContent(749, Money.Inr0(d2.BalancePayable));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(750, "div");
                    builder.AddAttribute(751, "class", "tc-outcome");
                    builder.AddMarkupContent(752, "<span>Fully settled</span>");
                    builder.OpenElement(753, "span");
                    builder.AddAttribute(754, "class", "num");
                    builder.AddContent(755, Money.Inr0(0m));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(756, " ");
                builder.OpenElement(757, "div");
                builder.AddAttribute(758, "class", "tc-detail__foot");
                builder.OpenElement(759, "button");
                builder.AddAttribute(760, "class", "tc-del");
                builder.AddAttribute(761, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(d2.Id)));
                // The delete button is disabled while busy. DeleteAsync reloads the snapshot once
                // the return is removed.
                builder.AddAttribute(762, "disabled", _busy);
                builder.OpenComponent<Icon>(763);
                builder.AddComponentParameter(764, "Name", "trash");
                builder.AddComponentParameter(765, "Size", 14d);
                builder.CloseComponent();
                builder.AddContent(766, " Remove this import");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Over the years
        if (_view is { } current && _history.Count > 0)
        {
            // Bars are scaled to the largest tax among the filed years and, for the current year,
            // the projection. Example: filed 100000 and 250000 with a 200000 projection set top to
            // 250000, drawing 40%, 100% and 80%. The Count check above is needed because Max
            // throws on an empty list.
            var top = Math.Max(_history.Max(h => h.Tax), current.IsCurrent ? current.Plan.TotalTax : 0m);
            builder.OpenElement(767, "div");
            builder.AddAttribute(768, "class", "card tx-hist");
            builder.OpenElement(769, "div");
            builder.AddAttribute(770, "class", "tx-cardhead");
            builder.AddMarkupContent(771, "<div class=\"section-label\">Over the years</div>");
            builder.OpenElement(772, "span");
            builder.AddAttribute(773, "class", "tx-cardhead__aside");
            builder.AddContent(774, _history.Count);
            builder.AddContent(775, " filed return");
            builder.AddContent(776, _history.Count == 1 ? "" : "s");
            builder.AddMarkupContent(777, " · ");
            builder.AddContent(778, current.Person.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(779, " ");
            builder.OpenElement(780, "div");
            builder.AddAttribute(781, "class", "tx-review__cols");
            builder.OpenElement(782, "div");
            builder.AddAttribute(783, "class", "tx-hist__years");
            builder.AddMarkupContent(784, "<div class=\"tx-hist__row tx-hist__row--labels\"><span>Year</span><span></span><span class=\"num\">Tax</span><span class=\"num\">Rate</span><span class=\"num\">Interest</span></div>");
            // The projected row has no click handler, unlike the filed rows below, and shows a
            // dash for interest.
            if (current.IsCurrent)
            {
                builder.OpenElement(785, "div");
                builder.AddAttribute(786, "class", "tx-hist__row tx-hist__row--now");
                builder.OpenElement(787, "span");
                builder.AddContent(788, YearPrefix(current.Year));
                builder.AddContent(789, current.Year.Short);
                builder.AddContent(790, " ");
                builder.AddMarkupContent(791, "<i>projected</i>");
                builder.CloseElement();
                builder.AddMarkupContent(792, " ");
                builder.OpenElement(793, "span");
                builder.AddAttribute(794, "class", "tx-inst__bar");
                builder.OpenElement(795, "i");
                builder.AddAttribute(796, "style", "width:" + Pct(top > 0 ? (double)(current.Plan.TotalTax / top) : 0d));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(797, " ");
                builder.OpenElement(798, "span");
                builder.AddAttribute(799, "class", "num");
                builder.AddContent(800, Money.Compact(current.Plan.TotalTax));
                builder.CloseElement();
                builder.AddMarkupContent(801, " ");
                builder.OpenElement(802, "span");
                builder.AddAttribute(803, "class", "num");
                builder.AddContent(804, EffectiveRate(current.Plan));
                builder.CloseElement();
                builder.AddMarkupContent(805, " ");
                builder.AddMarkupContent(806, "<span class=\"num\">—</span>");
                builder.CloseElement();
            }
            // Each filed year is a clickable row that selects that year, and the selected row is
            // bolded.
            foreach (var h in _history)
            {
                builder.OpenElement(807, "div");
                builder.AddAttribute(808, "class", "tx-hist__row " + (h.Year == _year ? "tx-hist__row--on" : ""));
                builder.AddAttribute(809, "data-year", h.Year.StartYear);
                builder.AddAttribute(810, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickYearAsync(h.Year)));
                builder.OpenElement(811, "span");
                builder.AddContent(812, YearPrefix(h.Year));
                builder.AddContent(813, h.Year.Short);
                builder.CloseElement();
                builder.AddMarkupContent(814, " ");
                builder.OpenElement(815, "span");
                builder.AddAttribute(816, "class", "tx-inst__bar");
                builder.OpenElement(817, "i");
                builder.AddAttribute(818, "style", "width:" + Pct(top > 0 ? (double)(h.Tax / top) : 0d));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(819, " ");
                builder.OpenElement(820, "span");
                builder.AddAttribute(821, "class", "num");
                builder.AddContent(822, Money.Compact(h.Tax));
                builder.CloseElement();
                builder.AddMarkupContent(823, " ");
                builder.OpenElement(824, "span");
                builder.AddAttribute(825, "class", "num");
                // Filed rates are fractions printed through Pct, so 0.083 reads "8.3%".
                builder.AddContent(826, Pct((double)h.EffectiveRate));
                builder.CloseElement();
                builder.AddMarkupContent(827, " ");
                builder.OpenElement(828, "span");
                builder.AddAttribute(829, "class", "num " + (h.Interest > 0 ? "loss" : ""));
                // Interest shows as a red amount when positive and as a dash otherwise.
                builder.AddContent(830, h.Interest > 0 ? Money.Compact(h.Interest) : "—");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(831, " ");
            builder.OpenElement(832, "div");
            builder.AddAttribute(833, "class", "tx-insights");
            foreach (var insight in _historyInsights)
                builder.AddContent(834, Insight(insight));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The home-loan card is drawn on every render with no parameters, outside the checks on
        // the view.
        builder.OpenComponent<HomeLoanTaxCard>(840);
        builder.CloseComponent();

        // Harvest ideas
        if (_harvest is { HasIdeas: true } harvest)
        {
            // The card appears only once the background load has set _harvest and it reports
            // ideas.
            builder.OpenElement(841, "div");
            builder.AddAttribute(842, "class", "card--gold tc-harvest");
            builder.OpenElement(843, "div");
            builder.AddAttribute(844, "class", "tc-harvest__head");
            builder.AddMarkupContent(845, "<span class=\"section-label\">Harvest ideas</span> ");
            builder.OpenElement(846, "span");
            builder.AddAttribute(847, "class", "num tc-harvest__total");
            builder.AddContent(848, "saves ~");
            builder.AddContent(849, Money.Inr0(harvest.TotalEstTaxSaved));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(850, " ");
            builder.OpenElement(851, "div");
            builder.AddAttribute(852, "class", "tc-harvest__list");
            foreach (var idea in harvest.Ideas)
            {
                builder.OpenElement(853, "div");
                builder.AddAttribute(854, "class", "tc-harvest__row");
                builder.OpenElement(855, "div");
                builder.AddAttribute(856, "class", "tc-harvest__what");
                builder.OpenElement(857, "div");
                builder.AddAttribute(858, "class", "tc-harvest__name");
                builder.AddContent(859, idea.Symbol);
                builder.OpenElement(860, "span");
                builder.AddAttribute(861, "class", "tc-harvest__co");
                builder.AddMarkupContent(862, " · ");
                builder.AddContent(863, idea.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(864, " ");
                builder.OpenElement(865, "div");
                builder.AddAttribute(866, "class", "tc-harvest__meta");
                builder.AddContent(867, idea.AccountName);
                builder.AddMarkupContent(868, " · Sell ");
                // Qty prints whole numbers without a decimal part and fractions to at most three
                // places, so 2.5 reads "2.5".
                builder.AddContent(869, Qty(idea.Quantity));
                builder.AddMarkupContent(870, " units · loss ");
                builder.AddContent(871, Money.Inr0(idea.LossInr));
                builder.AddContent(872, " (");
                builder.AddContent(873, idea.IsLongTerm ? "LT" : "ST");
                builder.AddContent(874, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(875, " ");
                builder.OpenElement(876, "div");
                builder.AddAttribute(877, "class", "num tc-harvest__save");
                builder.AddContent(878, "saves ~");
                builder.AddContent(879, Money.Inr0(idea.EstTaxSaved));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(880, " ");
            builder.OpenElement(881, "div");
            builder.AddAttribute(882, "class", "card--gold__meta tc-harvest__foot");
            builder.AddMarkupContent(883, "Est. only — a loss booked now offsets this year's gains (STCG ");
            builder.AddContent(884, Money.Inr0(harvest.RealizedStcg));
            builder.AddMarkupContent(885, " · taxable LTCG ");
            builder.AddContent(886, Money.Inr0(harvest.TaxableLtcg));
            builder.AddContent(887, ").");
            builder.CloseElement();
            builder.CloseElement();
        }
        // This closes the outer reveal div. The dialogs and the style block come after it.
        builder.CloseElement();

        // Exempt-a-gain dialog
        if (_exempting is { } exempting)
        {
            // The exempt dialog shows whenever _exempting is set. Closing it from the modal only
            // clears that field and saves nothing.
            builder.OpenComponent<Modal>(888);
            builder.AddComponentParameter(889, "Label", "Exempt a gain");
            builder.AddComponentParameter(890, "OnClose", EventCallback.Factory.Create(this, () => _exempting = null));
            builder.AddComponentParameter(891, "Width", "520px");
            // The item is captured in the fragment, so the form keeps showing the sale chosen when
            // the dialog opened.
            builder.AddComponentParameter(892, "ChildContent", (RenderFragment)(inner => ExemptForm(inner, exempting)));
            builder.CloseComponent();
        }

        // Add-a-line dialog
        if (_adding)
        {
            // LineForm is passed as the fragment and reads the _line fields directly on each
            // render.
            builder.OpenComponent<Modal>(937);
            builder.AddComponentParameter(938, "Label", "Add a tax line");
            builder.AddComponentParameter(939, "OnClose", EventCallback.Factory.Create(this, () => _adding = false));
            builder.AddComponentParameter(940, "Width", "560px");
            builder.AddComponentParameter(941, "ChildContent", (RenderFragment)LineForm);
            builder.CloseComponent();
        }

        // The style block is written as markup on every render, as the page's last child.
        builder.AddMarkupContent(1015, Styles);
    }

    /// <summary>
    /// Draws the exempt dialog into the modal's builder. Section pills write _exemptSection
    /// directly, and the hint below re-renders from it. The amount field binds to _exemptAmount in
    /// invariant culture, with the whole gain as its placeholder.
    /// </summary>
    private void ExemptForm(RenderTreeBuilder builder, TaxItem ex)
    {
        builder.OpenElement(893, "div");
        builder.AddAttribute(894, "class", "card tx-form");
        builder.AddMarkupContent(895, "<div class=\"section-label\">Exempt a gain</div> ");
        builder.OpenElement(896, "p");
        builder.AddAttribute(897, "class", "tc-sub");
        builder.AddContent(898, ex.Title);
        builder.AddMarkupContent(899, " · gain ");
        builder.AddContent(900, Money.Inr0(ex.Amount));
        builder.AddContent(901, ex.LongTerm ? "" : " · short-term");
        builder.CloseElement();
        builder.AddMarkupContent(902, " ");
        builder.AddMarkupContent(903, "<label class=\"tx-form__k\">Why it is exempt</label> ");
        builder.OpenElement(904, "div");
        builder.AddAttribute(905, "class", "pill-tabs tx-form__opts");
        builder.AddAttribute(906, "data-roving");
        foreach (var (code, name) in ExemptSections)
        {
            builder.OpenElement(907, "button");
            // The pill whose code equals _exemptSection is marked active, and each pill's lambda
            // captures its own code.
            builder.AddAttribute(908, "class", "pill-tab " + (_exemptSection == code ? "active" : ""));
            builder.AddAttribute(909, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _exemptSection = code));
            builder.AddContent(910, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(911, " ");
        builder.OpenElement(912, "p");
        builder.AddAttribute(913, "class", "tc-note");
        // The hint depends on both the section and whether the sale is long-term, so it can change
        // as pills are clicked.
        builder.AddContent(914, ExemptHint(_exemptSection, ex.LongTerm));
        builder.CloseElement();
        builder.AddMarkupContent(915, " ");
        builder.AddMarkupContent(916, "<label class=\"tx-form__k\" for=\"tx-exempt-amt\">Amount exempt (blank for all of it)</label> ");
        builder.OpenElement(917, "input");
        builder.AddAttribute(918, "id", "tx-exempt-amt");
        builder.AddAttribute(919, "class", "input tx-exempt__amount");
        builder.AddAttribute(920, "type", "number");
        builder.AddAttribute(921, "inputmode", "decimal");
        builder.AddAttribute(922, "placeholder", Money.Inr0(ex.Amount));
        // FormatValue and CreateBinder together do what @bind does. The number is shown in
        // invariant culture, and a change parses back into the nullable decimal, with an empty
        // field giving null.
        builder.AddAttribute(923, "value", BindConverter.FormatValue(_exemptAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(924, "onchange", EventCallback.Factory.CreateBinder(this, value => _exemptAmount = value, _exemptAmount, CultureInfo.InvariantCulture));
        // SetUpdatesAttributeName marks value as the attribute the change handler writes, so
        // Blazor keeps the input's typed text in step between renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(925, " ");
        builder.OpenElement(926, "div");
        builder.AddAttribute(927, "class", "tc-preview__actions");
        builder.OpenElement(928, "button");
        builder.AddAttribute(929, "class", "btn");
        builder.AddAttribute(930, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _exempting = null));
        builder.AddContent(931, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(932, " ");
        builder.OpenElement(933, "button");
        builder.AddAttribute(934, "class", "btn btn--accent tx-exempt__save");
        // Mark exempt saves through SaveExemptAsync, which also closes the dialog on success.
        builder.AddAttribute(935, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveExemptAsync));
        builder.AddContent(936, "Mark exempt");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the add-a-line dialog. The extra fields shown depend on _lineKind, and every pill
    /// click re-renders the form.
    /// </summary>
    private void LineForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(942, "div");
        builder.AddAttribute(943, "class", "card tx-form");
        builder.OpenElement(944, "div");
        builder.AddAttribute(945, "class", "section-label");
        builder.AddContent(946, "Add a line to ");
        builder.AddContent(947, _view?.Year.TaxLabel);
        builder.CloseElement();
        builder.AddMarkupContent(948, " ");
        builder.AddMarkupContent(949, "<label class=\"tx-form__k\">What it is</label> ");
        builder.OpenElement(950, "div");
        builder.AddAttribute(951, "class", "pill-tabs tx-form__opts");
        builder.AddAttribute(952, "data-roving");
        foreach (var (kind, name) in LineKinds)
        {
            builder.OpenElement(953, "button");
            builder.AddAttribute(954, "class", "pill-tab " + (_lineKind == kind ? "active" : ""));
            builder.AddAttribute(955, "data-kind", kind);
            builder.AddAttribute(956, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lineKind = kind));
            builder.AddContent(957, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The section row shows only for deductions and the gain-class row only for capital gains.
        // SaveLineAsync sends those values only for the matching kind.
        if (_lineKind == TaxAdjustmentKind.Deduction)
        {
            builder.AddMarkupContent(958, "<label class=\"tx-form__k\">Section</label> ");
            builder.OpenElement(959, "div");
            builder.AddAttribute(960, "class", "pill-tabs tx-form__opts");
            builder.AddAttribute(961, "data-roving");
            foreach (var section in DeductionSections)
            {
                builder.OpenElement(962, "button");
                builder.AddAttribute(963, "class", "pill-tab " + (_lineSection == section ? "active" : ""));
                builder.AddAttribute(964, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lineSection = section));
                builder.AddContent(965, section);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (_lineKind == TaxAdjustmentKind.CapitalGain)
        {
            builder.AddMarkupContent(966, "<label class=\"tx-form__k\">Taxed as</label> ");
            builder.OpenElement(967, "div");
            builder.AddAttribute(968, "class", "pill-tabs tx-form__opts");
            builder.AddAttribute(969, "data-roving");
            foreach (var (gain, name) in GainKinds)
            {
                builder.OpenElement(970, "button");
                builder.AddAttribute(971, "class", "pill-tab " + (_lineGain == gain ? "active" : ""));
                builder.AddAttribute(972, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lineGain = gain));
                builder.AddContent(973, name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(974, "<label class=\"tx-form__k\" for=\"tx-line-label\">Description</label> ");
        builder.OpenElement(975, "input");
        builder.AddAttribute(976, "id", "tx-line-label");
        builder.AddAttribute(977, "class", "input tx-line__labelin");
        // The placeholder follows the kind and section, and it is also the label stored when this
        // field is left blank.
        builder.AddAttribute(978, "placeholder", LinePlaceholder);
        builder.AddAttribute(979, "value", BindConverter.FormatValue(_lineLabel));
        builder.AddAttribute(980, "onchange", EventCallback.Factory.CreateBinder(this, value => _lineLabel = value, _lineLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(981, " ");
        builder.OpenElement(982, "div");
        builder.AddAttribute(983, "class", "tx-form__two");
        builder.OpenElement(984, "div");
        builder.AddMarkupContent(985, "<label class=\"tx-form__k\" for=\"tx-line-amt\">Amount</label> ");
        builder.OpenElement(986, "input");
        builder.AddAttribute(987, "id", "tx-line-amt");
        builder.AddAttribute(988, "class", "input tx-line__amount");
        builder.AddAttribute(989, "type", "number");
        builder.AddAttribute(990, "inputmode", "decimal");
        // The amount binds in invariant culture, so a decimal point is read the same way under any
        // UI culture. An empty field gives null, which SaveLineAsync rejects.
        builder.AddAttribute(991, "value", BindConverter.FormatValue(_lineAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(992, "onchange", EventCallback.Factory.CreateBinder(this, value => _lineAmount = value, _lineAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        // A date field is offered only for TDS, tax paid and capital gains.
        if (_lineKind is TaxAdjustmentKind.Tds or TaxAdjustmentKind.TaxPaid or TaxAdjustmentKind.CapitalGain)
        {
            builder.OpenElement(993, "div");
            builder.AddMarkupContent(994, "<label class=\"tx-form__k\" for=\"tx-line-date\">Date</label> ");
            builder.OpenElement(995, "input");
            builder.AddAttribute(996, "id", "tx-line-date");
            builder.AddAttribute(997, "class", "input");
            builder.AddAttribute(998, "type", "date");
            // yyyy-MM-dd is the value format of an HTML date input, so the value passes back and
            // forth between the input and the DateOnly field.
            builder.AddAttribute(999, "value", BindConverter.FormatValue(_lineDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(1000, "onchange", EventCallback.Factory.CreateBinder(this, value => _lineDate = value, _lineDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // A validation message from SaveLineAsync shows here, inside the open dialog.
        if (_lineError is { } lineError)
        {
            builder.OpenElement(1001, "p");
            builder.AddAttribute(1002, "class", "tc-sub loss");
            builder.AddContent(1003, lineError);
            builder.CloseElement();
        }
        builder.OpenElement(1004, "div");
        builder.AddAttribute(1005, "class", "tc-preview__actions");
        builder.OpenElement(1006, "button");
        builder.AddAttribute(1007, "class", "btn");
        builder.AddAttribute(1008, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = false));
        builder.AddContent(1009, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(1010, " ");
        builder.OpenElement(1011, "button");
        builder.AddAttribute(1012, "class", "btn btn--accent tx-line__save");
        builder.AddAttribute(1013, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLineAsync));
        builder.AddContent(1014, "Add");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Page styles in a raw string literal, written out by BuildRenderTree. tc- classes cover
    /// banners, import, the filed return and harvest ideas, and tx- classes cover the year view.
    /// Below 1100px the KPI grid drops to two columns and the two-column grids to one. Below 760px
    /// the projected column, item dates, instalment percentages, paid-row bars and the history
    /// interest column are hidden.
    /// </summary>
    private const string Styles = """
<style>
    /* ---- Banners, import preview and the filed return (kept from the returns view) ---- */
    .tc-banner { display:flex; align-items:center; gap:8px; padding:11px 16px; border-radius:13px; font-size:13px; font-weight:600; margin-bottom:14px; }
    .tc-banner--ok { background:var(--brand-050); color:var(--brand-500); }
    .tc-banner--err { background:var(--red-tint); color:var(--red-600); }
    .tc-preview { margin-bottom:16px; }
    .tc-preview__head { display:flex; justify-content:space-between; align-items:flex-start; gap:16px; flex-wrap:wrap; }
    .tc-preview__fig { text-align:right; }
    .tc-preview__amt { font-size:20px; font-weight:600; color:var(--text-strong); }
    .tc-preview__actions { display:flex; justify-content:flex-end; gap:8px; margin-top:14px; }
    .tc-verdict { margin:10px 0 4px; }
    .tc-x { background:none; border:none; color:var(--text-muted); font-size:22px; line-height:1; cursor:pointer; padding:0; }
    .tc-sub { color:var(--text-tertiary); font-size:12.5px; margin:2px 0 0; }
    .tc-note { color:var(--text-muted); font-size:11.5px; margin:12px 0 0; line-height:1.5; }
    .tc-none { color:var(--text-muted); font-size:12.5px; padding:6px 0; margin:0; }
    .tc-table { table-layout:auto; }
    .tc-detail { padding:18px 22px; margin-bottom:16px; }
    .tc-detail__head { display:flex; align-items:flex-start; gap:12px; flex-wrap:wrap; }
    .tc-detail__title { font-size:15px; font-weight:700; color:var(--text-strong); }
    .tc-detail__meta { font-size:11.5px; color:var(--text-muted); margin-top:2px; }
    .tc-detail__headright { margin-left:auto; }
    .tc-cols { display:grid; grid-template-columns:1fr 1fr; gap:22px; margin-top:16px; }
    .tc-row { display:flex; gap:12px; font-size:13px; border-bottom:1px solid var(--divider); padding:4px 0 8px; margin-top:6px; }
    .tc-row__k { color:var(--text); }
    .tc-row__sp { flex:1; }
    .tc-row__v { font-family:var(--font-mono); font-weight:600; color:var(--text-strong); font-variant-numeric:tabular-nums; white-space:nowrap; }
    .tc-row--strong { font-weight:700; border-bottom:none; }
    .tc-row--strong .tc-row__k { color:var(--text-strong); }
    .tc-row--muted { opacity:0.7; }
    .tc-outcome { display:flex; align-items:center; justify-content:space-between; gap:12px; border-radius:11px; padding:11px 14px; margin-top:10px;
        font-size:13px; font-weight:700; background:var(--divider); color:var(--text); }
    .tc-outcome--refund { background:var(--brand-050); color:var(--brand-500); }
    .tc-outcome--due { background:var(--red-tint); color:var(--red-600); }
    .tc-detail__foot { margin-top:16px; display:flex; justify-content:flex-end; }
    .tc-del { display:inline-flex; align-items:center; gap:5px; background:none; border:none; cursor:pointer; color:var(--text-muted);
        font-family:var(--font-body); font-weight:600; font-size:11.5px; }
    .tc-del:hover { color:var(--red-600); }
    .tc-harvest { margin-bottom:16px; }
    .tc-harvest__head { display:flex; align-items:baseline; justify-content:space-between; gap:12px; }
    .tc-harvest__total { color:var(--gold-500); font-size:13px; font-weight:600; }
    .tc-harvest__list { display:flex; flex-direction:column; margin-top:10px; }
    .tc-harvest__row { display:flex; align-items:center; gap:14px; padding:9px 0; border-bottom:1px solid var(--gold-700); }
    .tc-harvest__row:last-child { border-bottom:none; }
    .tc-harvest__what { flex:1; min-width:0; }
    .tc-harvest__name { color:var(--gold-300); font-size:13px; font-weight:600; }
    .tc-harvest__co { color:var(--gold-400); font-weight:400; }
    .tc-harvest__meta { color:var(--gold-400); font-size:11.5px; margin-top:1px; }
    .tc-harvest__save { color:var(--gold-300); font-size:12.5px; font-weight:600; white-space:nowrap; }
    .tc-harvest__foot { margin-top:10px; }

    /* ---- Whose year and which ---- */
    .tx-pick { display:flex; align-items:flex-end; gap:16px; flex-wrap:wrap; border-bottom:1px solid var(--border-rail); margin:-6px 0 18px; }
    .tx-years { display:flex; gap:22px; overflow-x:auto; scrollbar-width:none; margin-left:auto; }
    .tx-yeartab { border:0; background:none; padding:6px 1px 10px; font:inherit; font-size:var(--step-sm); font-weight:600; color:var(--text-muted);
        border-bottom:2.5px solid transparent; cursor:pointer; white-space:nowrap; }
    .tx-yeartab i { font-style:normal; font-size:var(--step-2xs); color:var(--brand-500); margin-left:4px; }
    .tx-yeartab--on { color:var(--text-strong); font-weight:800; border-bottom-color:var(--brand-500); }
    .tx-skeleton .skeleton { height:140px; }

    /* ---- The year in figures ---- */
    .tx-kpis { display:grid; grid-template-columns:repeat(4, minmax(0, 1fr)); gap:16px; margin-bottom:16px; }
    .tx-kpi { display:flex; flex-direction:column; gap:4px; min-width:0; }
    .tx-kpi__fig { font-family:var(--font-display); font-size:1.75rem; line-height:1.15; color:var(--text-strong); }
    .card--dark .tx-kpi__fig { color:var(--on-brand); }
    .tx-next .tx-kpi__fig { color:var(--gold-300); }
    .tx-kpi__sub { font-size:var(--step-xs); color:var(--text-muted); }
    .card--dark .tx-kpi__sub { color:var(--brand-200); }
    .tx-next .tx-kpi__sub { color:var(--gold-400); }

    .tx-grid { display:grid; grid-template-columns:repeat(2, minmax(0, 1fr)); gap:16px; margin-bottom:16px; align-items:start; }
    .tx-cardhead { display:flex; align-items:center; justify-content:space-between; gap:10px; margin-bottom:10px; flex-wrap:wrap; }
    .tx-cardhead__aside { font-size:var(--step-xs); color:var(--text-muted); }
    .tx-link { border:0; background:none; padding:0; font:inherit; font-size:var(--step-xs); font-weight:600; color:var(--brand-500); cursor:pointer; text-decoration:none; white-space:nowrap; }
    .tx-link:hover { text-decoration:underline; }

    /* Regimes */
    .tx-regimes { display:grid; grid-template-columns:1fr 1fr; gap:12px; }
    .tx-regimes > .tx-cardhead, .tx-regimes > .tc-note { grid-column:1 / -1; margin:0; }
    .tx-regime { position:relative; border:1px solid var(--border); border-radius:var(--radius-sm); padding:12px 14px; display:flex; flex-direction:column; gap:3px; }
    .tx-regime--on { border-color:var(--brand-500); box-shadow:0 0 0 1px var(--brand-500); }
    .tx-regime__top { display:flex; align-items:center; gap:8px; flex-wrap:wrap; font-size:var(--step-sm); color:var(--text-strong); }
    .tx-regime__fig { font-size:1.35rem; font-weight:700; color:var(--text-strong); }
    .tx-regime__sub { font-size:var(--step-2xs); color:var(--text-muted); }
    .tx-regime__using { align-self:flex-start; margin-top:6px; font-size:var(--step-2xs); font-weight:700; color:var(--brand-500); text-transform:uppercase; letter-spacing:.08em; }
    .tx-regime__use { align-self:flex-start; margin-top:6px; padding:4px 12px; font-size:var(--step-xs); }

    /* Advance tax */
    .tx-inst { display:grid; grid-template-columns:4.2rem 2.6rem minmax(0, 1fr) 5rem 6.5rem; align-items:center; gap:10px; padding:8px 0;
        border-bottom:1px solid var(--divider); font-size:var(--step-sm); }
    .tx-inst:last-of-type { border-bottom:0; }
    .tx-inst--past { opacity:.75; }
    .tx-inst--next { font-weight:700; }
    .tx-inst__date { color:var(--text-strong); }
    .tx-inst__pct { color:var(--text-muted); font-size:var(--step-xs); }
    .tx-inst__bar { height:6px; border-radius:99px; background:var(--surface-2); overflow:hidden; }
    .tx-inst__bar i { display:block; height:100%; border-radius:99px; background:var(--brand-500); }
    .tx-inst__due { text-align:right; color:var(--text-strong); }
    .tx-inst__st { text-align:right; font-size:var(--step-xs); }

    /* Heads and their rows */
    .tx-heads { margin-bottom:16px; }
    .tx-headlist { display:flex; flex-direction:column; }
    .tx-headrow { display:grid; grid-template-columns:2rem minmax(0, 1fr) 8rem 8rem 1.5rem; align-items:center; gap:12px; width:100%;
        padding:10px 4px; border:0; border-top:1px solid var(--divider); background:none; font:inherit; color:inherit; text-align:left; cursor:pointer; }
    .tx-headrow:hover { background:var(--surface-2); }
    .tx-headrow--labels { cursor:default; border-top:0; padding-top:0; font-size:var(--step-2xs); color:var(--text-muted); text-transform:uppercase; letter-spacing:.08em; }
    .tx-headrow--labels:hover { background:none; }
    .tx-headrow .num { text-align:right; font-weight:700; color:var(--text-strong); }
    .tx-headrow .tx-headrow__proj { color:var(--brand-500); }
    .tx-headrow__ic { display:inline-grid; place-items:center; width:2rem; height:2rem; border-radius:9px; background:var(--brand-100); color:var(--brand-500); }
    .tx-headrow__name { display:flex; flex-direction:column; min-width:0; }
    .tx-headrow__name b { color:var(--text-strong); font-size:var(--step-sm); }
    .tx-headrow__name i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); }
    .tx-headrow__chev { color:var(--text-muted); }
    .tx-items { margin:0 0 8px 2.75rem; border-left:2px solid var(--divider); padding-left:12px; }
    .tx-items__basis { margin:6px 0; font-size:var(--step-xs); color:var(--text-muted); }
    .tx-item { display:grid; grid-template-columns:3.6rem minmax(0, 1fr) 8rem auto; align-items:center; gap:10px; padding:7px 0; border-bottom:1px solid var(--divider); font-size:var(--step-sm); }
    .tx-item:last-child { border-bottom:0; }
    .tx-item--treated { opacity:.85; }
    .tx-item__date { color:var(--text-muted); font-size:var(--step-xs); }
    .tx-item__what { display:flex; flex-direction:column; gap:1px; min-width:0; }
    .tx-item__what b { font-weight:600; color:var(--text-strong); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
    .tx-item__what i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
    .tx-item__what em { font-style:normal; align-self:flex-start; margin-top:2px; }
    .tx-item__amt { text-align:right; color:var(--text-strong); font-weight:600; display:flex; flex-direction:column; align-items:flex-end; }
    .tx-item__amt small { font-size:var(--step-2xs); color:var(--text-muted); font-weight:400; }
    .tx-item__acts { display:flex; gap:12px; justify-content:flex-end; flex-wrap:wrap; }

    /* Lines and deductions */
    .tx-line { display:grid; grid-template-columns:auto minmax(0, 1fr) auto auto; align-items:center; gap:10px; padding:7px 0; border-bottom:1px solid var(--divider); font-size:var(--step-sm); }
    .tx-line .num { font-weight:700; color:var(--text-strong); }
    .tx-line__label { color:var(--text); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
    .tx-lines__ded { display:block; margin-top:14px; }
    .tx-add { padding:4px 12px; font-size:var(--step-xs); display:inline-flex; align-items:center; gap:4px; }

    /* The computation */
    .tx-calc .tc-row { margin-top:2px; padding:5px 0 6px; }

    /* Review */
    .tx-review { margin-bottom:16px; }
    .tx-review__cols { display:grid; grid-template-columns:minmax(0, 1fr) minmax(0, 1fr); gap:20px; }
    .tx-table td, .tx-table th { padding:6px 8px; }
    .tx-insights { display:flex; flex-direction:column; gap:8px; }
    .tx-insights__next { display:block; margin-top:8px; }
    .tx-insight { display:flex; flex-direction:column; gap:2px; padding:9px 12px; border-radius:var(--radius-sm); border-left:3px solid var(--border); background:var(--surface-2); font-size:var(--step-sm); }
    .tx-insight b { color:var(--text-strong); }
    .tx-insight span { color:var(--text-muted); font-size:var(--step-xs); line-height:1.45; }
    .tx-insight--good { border-left-color:var(--brand-500); }
    .tx-insight--watch { border-left-color:var(--gold-500); }
    .tx-insight--act { border-left-color:var(--red-600); }
    .tx-filehint { display:flex; align-items:center; gap:12px; margin-bottom:16px; font-size:var(--step-sm); color:var(--text); }
    .tx-filehint .btn { margin-left:auto; flex-shrink:0; }

    /* Dialogs */
    .tx-form { display:flex; flex-direction:column; gap:6px; }
    .tx-form__k { font-size:var(--step-xs); font-weight:600; color:var(--text); margin-top:8px; }
    .tx-form__opts { flex-wrap:wrap; }
    .tx-form__two { display:grid; grid-template-columns:1fr 1fr; gap:12px; }

    .tx-yeartab .tx-yeartab__filed { color:var(--text-muted); }
    .tx-paidrow { display:grid; grid-template-columns:minmax(0, 1.3fr) minmax(0, 1fr) 6.5rem; align-items:center; gap:12px; padding:9px 0; border-bottom:1px solid var(--divider); }
    .tx-paidrow:last-of-type { border-bottom:0; }
    .tx-paidrow__label { display:flex; flex-direction:column; gap:1px; min-width:0; }
    .tx-paidrow__label b { color:var(--text-strong); font-size:var(--step-sm); }
    .tx-paidrow__label small { color:var(--text-muted); font-size:var(--step-2xs); line-height:1.35; }
    .tx-paidrow__amt { text-align:right; color:var(--text-strong); }
    .tx-hist { margin-bottom:16px; }
    .tx-hist__years { display:flex; flex-direction:column; }
    .tx-hist__row { display:grid; grid-template-columns:7.5rem minmax(0, 1fr) 5.5rem 3.6rem 4.6rem; align-items:center; gap:10px; padding:8px 6px;
        border-bottom:1px solid var(--divider); font-size:var(--step-sm); color:var(--text-strong); cursor:pointer; border-radius:var(--radius-sm); }
    .tx-hist__row:hover { background:var(--surface-2); }
    .tx-hist__row--labels { cursor:default; color:var(--text-muted); font-size:var(--step-2xs); text-transform:uppercase; letter-spacing:.06em; }
    .tx-hist__row--labels:hover, .tx-hist__row--now:hover { background:none; }
    .tx-hist__row--now { cursor:default; }
    .tx-hist__row--now i { font-style:normal; font-size:var(--step-2xs); color:var(--brand-500); }
    .tx-hist__row--now .tx-inst__bar i { background:repeating-linear-gradient(90deg, var(--brand-500) 0 6px, transparent 6px 10px); }
    .tx-hist__row--on { font-weight:800; }
    .tx-hist__row .num { text-align:right; }
    @media (max-width:1100px) {
        .tx-kpis { grid-template-columns:repeat(2, minmax(0, 1fr)); }
        .tx-grid, .tx-review__cols, .tc-cols { grid-template-columns:minmax(0, 1fr); }
    }
    @media (max-width:760px) {
        .tx-pick { border-bottom:0; }
        .tx-years { margin-left:0; border-bottom:1px solid var(--border-rail); width:100%; }
        .tx-kpi__fig { font-size:1.3rem; }
        .tx-headrow { grid-template-columns:2rem minmax(0, 1fr) 5.5rem 1.2rem; }
        .tx-headrow .tx-headrow__proj, .tx-headrow--labels span:nth-child(4) { display:none; }
        .tx-item { grid-template-columns:minmax(0, 1fr) auto; }
        .tx-item__date { display:none; }
        .tx-item__acts { grid-column:1 / -1; justify-content:flex-start; }
        .tx-items { margin-left:0.5rem; }
        .tx-inst { grid-template-columns:3.6rem minmax(0, 1fr) 4.6rem 5.4rem; }
        .tx-inst__pct { display:none; }
        .tx-filehint { flex-wrap:wrap; }
        .tx-hist__row { grid-template-columns:5.6rem minmax(0, 1fr) 4.6rem 3.2rem; }
        .tx-hist__row > :nth-child(5) { display:none; }
        .tx-paidrow { grid-template-columns:minmax(0, 1fr) 5.6rem; }
        .tx-paidrow .tx-inst__bar { display:none; }
    }
</style>
""";
}
