/*
 * Code-behind for a Blazor page that shows one property and lets the user edit it, its plan,
 * demands, cost lines, bills, payments, possession and valuations. On start it loads the
 * household's cash accounts and then the property detail. Each action opens a form or calls a
 * service, and successful saves except the bill save then call LoadAsync so the page shows fresh
 * data. The shared _busy flag is set while a save runs and cleared in finally. Form errors go to
 * _error, while one-click actions report failures as toasts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

public partial class PropertyPage
{
    [Parameter] public Guid Id { get; set; }
    [Inject] private AssistantFlow Assistant { get; set; } = default!;
    [Inject] private Toasts Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;
    [Inject] private IPropertyService Properties { get; set; } = default!;
    [Inject] private IFundingService Funding { get; set; } = default!;

    private PropertyDetail? _detail;
    private IReadOnlyList<AccountSummary> _banks = Array.Empty<AccountSummary>();
    private bool _editing;
    private bool _editingPlan;
    private bool _importingPlan;
    private bool _busy;
    private string? _error;
    private decimal _newValue;
    private string _tab = "Overview";
    /// <summary>
    /// _tab starts as "Overview", which matches the first entry here.
    /// </summary>
    private static readonly string[] Tabs = ["Overview", "Plan & demands", "Costs", "Funding", "Documents"];

    // Demand form state.
    private sealed class DemandForm
    {
        /// <summary>
        /// A null Id means SaveDemandAsync adds a new demand; a set Id means it updates that
        /// demand.
        /// </summary>
        public Guid? Id;
        public Guid? MilestoneId;
        public string? MilestoneName;
        public DateTime DemandDate = DateTime.Today;
        /// <summary>
        /// DateTime.Today is read when each form is created, so the due date defaults to 15 days
        /// after the day the form opens.
        /// </summary>
        public DateTime DueDate = DateTime.Today.AddDays(15);
        public decimal Base;
        public decimal Gst;
        public decimal Late;
        public string Reference = "";
    }
    private DemandForm? _demandForm;

    // Cost line state.
    private sealed class CostForm
    {
        public CostLineKind Kind = CostLineKind.Other;
        public string Description = "";
        public decimal Amount;
        public DateTime? DueDate;
        public string Vendor = "";
        public bool CountsTowardCostBasis = true;
    }
    private CostForm? _costForm;

    // Pay modal target.
    private sealed record PayTarget(Guid? DemandId, Guid? CostLineId, string Target, decimal Outstanding);
    /// <summary>
    /// The two BeginPay overloads each set only one of DemandId or CostLineId, which tells the pay
    /// flow whether a demand or a cost line is being paid.
    /// </summary>
    private PayTarget? _pay;

    // Bill state.
    private sealed class BillForm
    {
        public string Description = "";
        public decimal Amount;
        public ScheduleFrequency Frequency = ScheduleFrequency.Yearly;
        public DateTime FirstDue = DateTime.Today.AddMonths(1);
        public string AccountId = "";
    }
    private BillForm? _billForm;

    private DateTime _possessionOn = DateTime.Today;

    /// <summary>
    /// Recomputed on every read, so GetAsync and new valuations always use the current date.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    protected override async Task OnInitializedAsync()
    {
        var accounts = await Accounts.ListAsync(Session.HouseholdId);
        // Only accounts with AssetClass.Cash are kept; these are the choices offered for a bill's
        // AccountId.
        _banks = accounts.Where(a => a.AssetClass == AssetClass.Cash).ToList();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _detail = await Properties.GetAsync(Session.HouseholdId, Id, Today);
        if (_detail is not null)
            Assistant.SetPage(new TeldaRex.Application.Assistant.PageContext("Property", Detail: _detail.Summary.Name));
        // An unknown or missing property sends the user back to the assets page. The assistant
        // context is only set when the detail was found.
        if (_detail is null) Nav.NavigateTo("assets");
    }

    /// <summary>
    /// Joins builder, city and expected possession month with " · ", for example "Builder · City".
    /// Possession is only shown while the status is UnderConstruction or Booked. If none of these
    /// parts apply, the agreement value in compact form is shown instead.
    /// </summary>
    private static string Sub(PropertySummary s)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(s.Builder)) parts.Add(s.Builder!);
        if (!string.IsNullOrEmpty(s.City)) parts.Add(s.City!);
        if (s.ExpectedPossessionDate is { } p && s.Status is PropertyStatus.UnderConstruction or PropertyStatus.Booked)
            parts.Add($"possession expected {p:MMM yyyy}");
        return parts.Count > 0 ? string.Join(" · ", parts) : "Agreement value " + Money.Compact(s.AgreementValue);
    }

    /// <summary>
    /// Labels that parse as a CostLineKind name get their display label; any other string is
    /// returned unchanged.
    /// </summary>
    private static string KindLabel(string label) =>
        Enum.TryParse<CostLineKind>(label, out var kind) ? Display.CostLineKindLabel(kind) : label;

    // ── Edit ────────────────────────────────────────────────────────────

    private async Task SaveAsync(PropertyInput input)
    {
        // The edit form stays open if the update throws, because _editing is only cleared after
        // the update succeeds.
        _busy = true;
        try
        {
            await Properties.UpdateAsync(Session.HouseholdId, Id, input);
            _editing = false;
            await LoadAsync();
            Toasts.Show("Property saved");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    private async Task PlanSavedAsync()
    {
        // Both plan flags are cleared because this one callback serves both editing the plan and
        // importing it.
        _editingPlan = false;
        _importingPlan = false;
        await LoadAsync();
        Toasts.Show("Plan saved");
    }

    // ── Demands ─────────────────────────────────────────────────────────

    private void BeginDemand(MilestoneView? m)
    {
        // With no milestone, this opens a blank form with zero amounts. With a milestone, the base
        // and GST amounts are copied from it.
        _demandForm = new DemandForm
        {
            MilestoneId = m?.Id,
            MilestoneName = m?.Name,
            Base = m?.BaseAmount ?? 0m,
            Gst = m?.GstAmount ?? 0m,
        };
    }

    private void BeginEditDemand(DemandView d)
    {
        _demandForm = new DemandForm
        {
            Id = d.Id, MilestoneId = d.MilestoneId, MilestoneName = d.MilestoneName,
            DemandDate = d.DemandDate.ToDateTime(TimeOnly.MinValue),
            DueDate = d.DueDate.ToDateTime(TimeOnly.MinValue),
            Base = d.BaseAmount, Gst = d.GstAmount, Late = d.LatePaymentInterest,
            Reference = d.Reference ?? "",
        };
    }

    private async Task SaveDemandAsync()
    {
        if (_demandForm is not { } f) return;
        _busy = true; _error = null;
        try
        {
            var input = new DemandInput(f.MilestoneId, DateOnly.FromDateTime(f.DemandDate),
                DateOnly.FromDateTime(f.DueDate), f.Base, f.Gst, f.Late,
                string.IsNullOrWhiteSpace(f.Reference) ? null : f.Reference);
            if (f.Id is { } id)
                await Properties.UpdateDemandAsync(Session.HouseholdId, id, input);
            else
                await Properties.AddDemandAsync(Session.HouseholdId, Id, input);
            // The form is only closed after a successful save, so on failure it stays open and
            // shows _error.
            _demandForm = null;
            await LoadAsync();
            Toasts.Show("Demand saved");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private void BeginPay(DemandView d) =>
        _pay = new PayTarget(d.Id, null, d.MilestoneName ?? "demand", d.Outstanding);

    private void BeginPay(CostLineView c) =>
        _pay = new PayTarget(null, c.Id, c.Description, c.Outstanding);

    /// <summary>
    /// The pay modal does not run this save itself; this callback runs after a payment is recorded,
    /// then clears the modal and reloads.
    /// </summary>
    private async Task PaidAsync()
    {
        _pay = null;
        await LoadAsync();
        Toasts.Show("Payment recorded");
    }

    // ── Status + possession ─────────────────────────────────────────────

    private async Task RecordPossessionAsync()
    {
        _busy = true;
        try
        {
            // Marks the property HandedOver, using the date picked in _possessionOn as the
            // possession date.
            await Properties.SetStatusAsync(Session.HouseholdId, Id,
                PropertyStatus.HandedOver, DateOnly.FromDateTime(_possessionOn));
            await LoadAsync();
            Toasts.Show("Possession recorded");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _busy = false; }
    }

    // ── Costs ───────────────────────────────────────────────────────────

    private async Task SaveCostAsync()
    {
        if (_costForm is not { } f) return;
        _busy = true; _error = null;
        try
        {
            await Properties.AddCostLineAsync(Session.HouseholdId, Id, new CostLineInput(
                f.Kind, f.Description, f.Amount,
                f.DueDate is { } d ? DateOnly.FromDateTime(d) : null,
                string.IsNullOrWhiteSpace(f.Vendor) ? null : f.Vendor,
                f.CountsTowardCostBasis));
            _costForm = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task RemoveCostAsync(CostLineView c)
    {
        // No _busy guard here; a failure only shows a toast and skips the reload.
        try { await Properties.RemoveCostLineAsync(Session.HouseholdId, c.Id); await LoadAsync(); }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    // ── Bills ───────────────────────────────────────────────────────────

    private async Task SaveBillAsync()
    {
        // If the selected account id isn't a valid Guid, for example when none has been chosen,
        // the save returns without setting _busy or _error.
        if (_billForm is not { } f || !Guid.TryParse(f.AccountId, out var acct)) return;
        _busy = true; _error = null;
        try
        {
            await Properties.AddBillAsync(Session.HouseholdId, Id, new PropertyBillInput(
                f.Description, f.Amount, acct, f.Frequency, DateOnly.FromDateTime(f.FirstDue)));
            // The property detail is not reloaded here; only the form closes and a toast is shown.
            _billForm = null;
            Toasts.Show("Bill added to Budget");
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    // ── Funding ─────────────────────────────────────────────────────────

    private async Task RemoveFundingAsync(FundingView f)
    {
        // Removing a funding entry undoes the payment it recorded, which is why the toast says
        // "Payment undone".
        try { await Funding.RemoveAsync(Session.HouseholdId, f.Id); await LoadAsync(); Toasts.Show("Payment undone"); }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }

    private async Task AddValuationAsync()
    {
        try
        {
            await Properties.AddValuationAsync(Session.HouseholdId, Id, _newValue, Today);
            // The input is only reset after a successful add, so a failed valuation keeps the
            // typed value for a retry.
            _newValue = 0;
            await LoadAsync();
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
    }
}
