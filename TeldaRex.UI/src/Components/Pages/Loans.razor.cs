using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Accounts;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Loans;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// The loans page: the list of loans, and — alongside it — the offers: compared side by side,
/// taken up with one click (which makes the loan, and with a property puts the fees to pay),
/// edited, or thrown away.
/// </summary>
public partial class Loans
{
    // Swipe across "Your loans" / "Offers".
    [SupplyParameterFromQuery(Name = "tab")] public string? TabQuery { get; set; }

    [Inject] private Toasts Toasts { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IAccountService Accounts { get; set; } = null!;
    [Inject] private ILoanOfferService OfferSvc { get; set; } = null!;
    [Inject] private ILoanService LoanSvc { get; set; } = null!;

    private IReadOnlyList<LoanSummary>? _loans;
    private IReadOnlyList<OfferView>? _offers;
    /// <summary>
    /// Ids of the offers shown side by side. Pick refuses a fifth, and the checkbox picker only
    /// appears when there are more than 4 offers.
    /// </summary>
    private readonly HashSet<Guid> _picked = [];
    private IReadOnlyList<AccountSummary> _banks = [];
    private Tab _tab = Tab.Loans;
    // The take-up modal's when-and-how inputs, pre-filled when it opens but yours to change.
    private DateTime _convertStart = DateTime.Today;
    /// <summary>
    /// Default instalment day; the form input limits it to 1–28.
    /// </summary>
    private int _convertDay = 5;
    private string _convertAccount = "";
    private string _convertMasked = "";
    private bool _adding, _busy, _offerFormOpen;
    private OfferView? _editing, _converting;

    private enum Tab { Loans, Offers }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private string Subtitle
    {
        get
        {
            var l = _loans;
            if (l is null || l.Count == 0) return "Home loans and what they cost, month by month.";
            // Loans that are neither live nor closed are counted in neither figure.
            return $"{l.Count(x => x.IsLive)} live · {l.Count(x => x.Status == LoanStatus.Closed)} closed";
        }
    }

    // Honours the swipe path's `?tab=offers`.
    protected override async Task OnInitializedAsync()
    {
        _loans = await LoanSvc.ListAsync(Session.HouseholdId, Today);
        // The Offers path loads offers through SwitchAsync. The other path still loads them so the
        // tab label can show the count.
        if (string.Equals(TabQuery, "offers", StringComparison.OrdinalIgnoreCase))
            await SwitchAsync(Tab.Offers);
        else _offers = await OfferSvc.ListAsync(Session.HouseholdId, Today);
    }

    /// <summary>Switches tab; going to Offers reloads the offers.</summary>
    private async Task SwitchAsync(Tab tab)
    {
        _tab = tab;
        if (tab == Tab.Offers) await LoadOffersAsync();
    }

    private async Task LoadOffersAsync()
    {
        _offers = await OfferSvc.ListAsync(Session.HouseholdId, Today);
        // Picks for offers that no longer exist are dropped first, so the cap of 4 counts only
        // live offers.
        _picked.IntersectWith(_offers.Select(o => o.Id));
        // Tops the comparison up to 4 in list order while keeping existing picks. With 2 picks it
        // adds offers in list order, skipping ones already picked, until the count reaches 4 or
        // the first four run out.
        foreach (var o in _offers.Take(LoanOfferService.MaxCompared))
            if (_picked.Count < LoanOfferService.MaxCompared) _picked.Add(o.Id);
    }

    private void Pick(Guid id, bool on)
    {
        if (!on) { _picked.Remove(id); return; }
        if (_picked.Count >= LoanOfferService.MaxCompared)
        {
            Toasts.Show("Up to 4 offers side by side");
            return;
        }
        _picked.Add(id);
    }

    private async Task SaveOfferAsync(OfferInput input)
    {
        _busy = true;
        try
        {
            if (_editing is { } editing) await OfferSvc.UpdateAsync(Session.HouseholdId, editing.Id, input);
            else _picked.Add(await OfferSvc.AddAsync(Session.HouseholdId, input));
            // This must run before `_editing` is cleared on the next line, or every save would
            // read "Offer added".
            Toasts.Show(_editing is null ? "Offer added" : "Offer saved");
            _offerFormOpen = false; _editing = null;
            await LoadOffersAsync();
        }
        finally { _busy = false; }
    }

    private void EditOffer(OfferView o) { _editing = o; _offerFormOpen = true; }

    private async Task RemoveOfferAsync(OfferView o)
    {
        await OfferSvc.DeleteAsync(Session.HouseholdId, o.Id);
        // Unpicked before the reload, so the top-up can fill the freed slot.
        _picked.Remove(o.Id);
        Toasts.Show("Offer removed");
        await LoadOffersAsync();
    }

    /// <summary>
    /// Opens the take-up dialog for an offer, pre-filled: sanction on today, instalments on the
    /// 5th, and the account the instalments would be paid from — your own bank accounts, so the
    /// first one is a fair starting point.
    /// </summary>
    private async Task StartConvert(OfferView o)
    {
        try
        {
            // Only fiat accounts that are neither credit cards nor cash can pay instalments.
            _banks = (await Accounts.ListAsync(Session.HouseholdId))
                .Where(a => a.AssetClass == AssetClass.Cash && a.Type != AccountType.CreditCard
                         && a.Type != AccountType.Cash).ToList();
            // This stays empty when no account qualifies. It then fails Guid.TryParse in
            // ConvertAsync and is sent as no account.
            _convertAccount = _banks.FirstOrDefault()?.Id.ToString() ?? "";
            _convertStart = DateTime.Today;
            _convertDay = 5;
            _convertMasked = "";
            _converting = o;
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    /// <summary>Confirms the take-up: a real loan drops out of the same offer, and off to it.</summary>
    private async Task ConvertAsync()
    {
        // Does nothing if the dialog was closed before the confirm ran.
        if (_converting is not { } o) return;
        _busy = true;
        try
        {
            // An unparsable account becomes null, and a blank masked number becomes null rather
            // than an empty string.
            var id = await OfferSvc.ConvertAsync(Session.HouseholdId, o.Id, new ConvertOfferInput(
                DateOnly.FromDateTime(_convertStart),
                _convertDay,
                Guid.TryParse(_convertAccount, out var acc) ? acc : null,
                string.IsNullOrWhiteSpace(_convertMasked) ? null : _convertMasked.Trim()));
            Toasts.Show("Loan created from the offer");
            // Navigating away on success means `_converting` is never reset here.
            Nav.NavigateTo($"loans/{id}");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    private async Task AddAsync(LoanInput input)
    {
        _busy = true;
        try
        {
            var id = await LoanSvc.AddAsync(Session.HouseholdId, input);
            Toasts.Show("Loan added");
            Nav.NavigateTo($"loans/{id}");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }
}
