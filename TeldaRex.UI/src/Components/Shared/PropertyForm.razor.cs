/*
 * Backs a Blazor form for entering or editing a property and splitting its ownership among
 * household members. On initialization it loads the current household's members through the member
 * service and preselects any Self member at 100%. It then copies an Existing input into flat
 * editable fields, and stored shares replace that default split. SaveAsync checks that the
 * selected shares add up to 100%, builds a PropertyInput from the fields and passes it to the
 * OnSave callback.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Members;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>The add/edit property dialog. Emits a <see cref="PropertyInput"/>.</summary>
public partial class PropertyForm
{
    [Inject] private IMemberService Members { get; set; } = null!;
    [Inject] private TeldaRex.App.Services.AppSession Session { get; set; } = null!;

    /// <summary>Prefill for an edit; null for a fresh property.</summary>
    [Parameter] public PropertyInput? Existing { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<PropertyInput> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string _name = "", _builder = "", _project = "", _unit = "", _rera = "",
        _address = "", _city = "", _state = "", _pin = "", _notes = "";
    private PropertyType _type = PropertyType.Apartment;
    private PropertyStatus _status = PropertyStatus.UnderConstruction;
    private decimal _agreementValue;
    private decimal? _margin, _carpet, _builtUp;
    private DateTime? _booking, _agreement, _registration, _expectedPossession, _actualPossession;
    private string? _error;

    /// <summary>
    /// Mutable row for one household member's ownership choice; SaveAsync turns each selected row
    /// into an OwnershipShare.
    /// </summary>
    private sealed class Owner
    {
        public Guid Id;
        public string Name = "";
        public bool Selected;
        public decimal Percent;
    }

    private readonly List<Owner> _owners = new();

    protected override async Task OnInitializedAsync()
    {
        // Owner rows keep the order in which the member service returns them.
        foreach (var m in await Members.ListAsync(Session.HouseholdId))
            _owners.Add(new Owner
            {
                Id = m.Id, Name = m.DisplayName,
                Selected = m.Relationship == RelationshipType.Self,
                Percent = m.Relationship == RelationshipType.Self ? 100m : 0m,
            });

        if (Existing is { } e)
        {
            _name = e.Name;
            _type = e.Type;
            _status = e.Status;
            _agreementValue = e.AgreementValue;
            _margin = e.RequiredOwnContributionPercent;
            _builder = e.Builder ?? "";
            _project = e.ProjectName ?? "";
            _unit = e.UnitNumber ?? "";
            _rera = e.ReraNumber ?? "";
            _address = e.AddressLine ?? "";
            _city = e.City ?? "";
            _state = e.State ?? "";
            _pin = e.PinCode ?? "";
            _notes = e.Notes ?? "";
            _carpet = e.CarpetAreaSqFt;
            _builtUp = e.BuiltUpAreaSqFt;
            _booking = ToDateTime(e.BookingDate);
            _agreement = ToDateTime(e.AgreementDate);
            _registration = ToDateTime(e.RegistrationDate);
            _expectedPossession = ToDateTime(e.ExpectedPossessionDate);
            _actualPossession = ToDateTime(e.ActualPossessionDate);
            // An empty or null share list keeps the Self default, so only a stored split overrides
            // it.
            if (e.Shares is { Count: > 0 })
            {
                // Clearing first stops the default Self 100% from being added on top of the stored
                // shares.
                foreach (var o in _owners) { o.Selected = false; o.Percent = 0; }
                foreach (var s in e.Shares)
                {
                    var o = _owners.FirstOrDefault(x => x.Id == s.MemberId);
                    // Shares for members not in the current household list have no row, so they
                    // are not shown and not saved.
                    if (o is not null) { o.Selected = true; o.Percent = s.Percent; }
                }
            }
        }
    }

    private async Task SaveAsync()
    {
        // Cleared up front so a message from an earlier failed attempt disappears once a save
        // passes.
        _error = null;
        var selected = _owners.Where(o => o.Selected).Select(o => new OwnershipShare(o.Id, o.Percent)).ToList();
        // With no owner selected the total check is skipped and an empty share list is sent.
        if (selected.Count > 0)
        {
            var total = selected.Sum(s => s.Percent);
            // The 0.05 tolerance allows rounded splits. For example, 33.33 × 3 = 99.99 passes,
            // while 99.9 is rejected.
            if (Math.Abs(total - 100m) > 0.05m)
            {
                _error = "Ownership shares must add up to 100%.";
                return;
            }
        }
        // A single full owner is the default — no need to store it explicitly.
        var shares = selected.Count == 1 && _owners.Count == 1 ? null : (IReadOnlyList<OwnershipShare>)selected;
        // Only the name is trimmed. Other text fields stay as entered, including empty strings
        // where the existing values were null.
        var input = new PropertyInput(_name.Trim(), _type, _status, _agreementValue, _address, _city, _state, _pin,
            _builder, _project, _unit, _rera, _carpet, _builtUp, ToDateOnly(_booking), ToDateOnly(_agreement), ToDateOnly(_registration),
            ToDateOnly(_expectedPossession), ToDateOnly(_actualPossession), _margin, shares, _notes);
        await OnSave.InvokeAsync(input);
    }

    /// <summary>
    /// Dates are carried as DateTime at midnight because the date inputs bind to DateTime?; ToDateOnly drops
    /// the time again on save.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? d) => d?.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// Only the calendar date is kept; any time of day is discarded.
    /// </summary>
    private static DateOnly? ToDateOnly(DateTime? d) => d.HasValue ? DateOnly.FromDateTime(d.Value) : null;
}
