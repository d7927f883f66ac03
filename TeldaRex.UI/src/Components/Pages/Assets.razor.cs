/*
 * Code-behind for a Blazor page that lists a household's manually tracked assets and lets the user
 * add an asset, add a property, or record a new valuation. LoadAsync fetches properties first, so
 * that assets backing a property can be filtered out of the asset list. Asset creation and
 * valuation both reload the list through LoadAsync afterwards. Adding a property navigates to that
 * property's page instead. Boolean flags track which form is open and whether a save is running.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Properties;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

public partial class Assets
{
    private bool _adding;
    private bool _saving;
    private bool _addingProperty;
    private bool _savingProperty;
    private decimal _value;
    private Guid? _updatingId;
    private decimal _updateValue;

    private readonly AssetClass[] _assetClasses =
    {
        AssetClass.Bullion, AssetClass.RealEstate, AssetClass.UnlistedShares, AssetClass.Retirement, AssetClass.Insurance,
        AssetClass.FixedIncome, AssetClass.MutualFund, AssetClass.EquityIndia, AssetClass.Other
    };
    private List<ManualAssetView> _assets = new();
    private IReadOnlyList<PropertySummary> _properties = Array.Empty<PropertySummary>();
    private string _name = "";
    private AssetClass _class = AssetClass.Bullion;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _properties = await Properties.ListAsync(Session.HouseholdId, DateOnly.FromDateTime(DateTime.Today));

        // Backing assets (self-occupied homes) have a rich page of their own — they live in the Property section.
        var backing = _properties.Select(p => p.ManualAssetId).ToHashSet();
        var all = await AssetSvc.ListAsync(Session.HouseholdId);
        _assets = all.Where(a => !backing.Contains(a.Id)).ToList();
    }

    private async Task CreatePropertyAsync(PropertyInput input)
    {
        _savingProperty = true;
        try
        {
            var id = await Properties.AddAsync(Session.HouseholdId, input);
            _addingProperty = false;
            Nav.NavigateTo($"assets/property/{id}");
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally { _savingProperty = false; }
    }

    /// <summary>
    /// LoadAsync runs after the try block whether creation succeeded or failed, so the list is
    /// refreshed either way; an exception thrown by LoadAsync itself is not caught here.
    /// </summary>
    private async Task CreateAsync()
    {
        _saving = true;
        try
        {
            await AssetSvc.CreateAsync(Session.HouseholdId, _name.Trim(), _class, _value, DateOnly.FromDateTime(DateTime.Today));
            _name = "";
            _value = 0;
            _adding = false;
        }
        catch (Exception ex) { Toasts.Show(ex.Message); }
        finally
        {
            // A failing CreateAsync still clears _saving, so the form does not stay on "Saving…".
            _saving = false;
        }
        await LoadAsync();
    }

    /// <summary>
    /// Only one row can be in edit mode at a time, identified by _updatingId, and its editor starts
    /// from the asset's latest value.
    /// </summary>
    private void BeginUpdate(ManualAssetView a)
    {
        _updatingId = a.Id;
        _updateValue = a.LatestValue;
    }

    private async Task SaveUpdateAsync(Guid id)
    {
        // The valuation is dated today. Clearing _updatingId then closes the editor, and the
        // reload shows the new latest value.
        await AssetSvc.AddValuationAsync(id, _updateValue, DateOnly.FromDateTime(DateTime.Today));
        _updatingId = null;
        await LoadAsync();
    }

    /// <summary>
    /// Classes without an explicit mapping fall back to the enum name, so Bullion displays as
    /// "Bullion".
    /// </summary>
    private static string Label(AssetClass ac) => ac switch
    {
        AssetClass.RealEstate => "Property",
        AssetClass.Retirement => "PPF / EPF / NPS",
        AssetClass.FixedIncome => "FD / Bonds",
        AssetClass.MutualFund => "Mutual Fund",
        AssetClass.UnlistedShares => "Unlisted Shares",
        _ => ac.ToString()
    };
}
