/*
 * Loads the household's home-loan tax report once as the component initializes, passing today's
 * date, and keeps the report's Current financial year in _year.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Loans;
using TeldaRex.Domain.Common;

namespace TeldaRex.App.Components.Shared;

public partial class HomeLoanTaxCard : ComponentBase
{
    [Inject]
    private AppSession Session { get; set; } = null!;

    [Inject]
    private IHomeLoanTaxService Tax { get; set; } = null!;

    /// <summary>
    /// Set only after the awaited load in OnInitializedAsync completes.
    /// </summary>
    private HomeLoanTaxReport _report = null!;
    private FinancialYear _year;

    protected override async Task OnInitializedAsync()
    {
        _report = await Tax.GetAsync(Session.HouseholdId, DateOnly.FromDateTime(DateTime.Today));
        _year = _report.Current;
    }
}
