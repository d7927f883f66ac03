using TeldaRex.Application.Assistant;
using TeldaRex.Application.Pricing;

namespace TeldaRex.App.Services;

/// <summary>
/// The switches the settings page changes, kept together so the settings flow only
/// asks whether anything changed.
/// </summary>
/// <remarks>
/// Most of these signal a change when set, so whatever shows them can redraw.
/// </remarks>
public sealed class AppPreferences
{
    /// <remarks>One constant rather than each caller spelling the string.</remarks>
    public const string IntroFilmKey = "ww.prefs.IntroFilm";

    public bool MaskBalances
    {
        get => PreferenceStore.Get( Key( nameof( MaskBalances ) ), false );
        set
        {
            PreferenceStore.Set( Key( nameof( MaskBalances ) ), value );
            Changed?.Invoke();
        }
    }

    public event Action? Changed;

    public string Accent
    {
        get => PreferenceStore.Get( Key( nameof( Accent ) ), "" );
        set
        {
            PreferenceStore.Set( Key( nameof( Accent ) ), value );
            Changed?.Invoke();
        }
    }

    public string Corners
    {
        get => PreferenceStore.Get( Key( nameof( Corners ) ), "" );
        set
        {
            PreferenceStore.Set( Key( nameof( Corners ) ), value );
            Changed?.Invoke();
        }
    }

    public string Paper
    {
        get => PreferenceStore.Get( Key( nameof( Paper ) ), "" );
        set
        {
            PreferenceStore.Set( Key( nameof( Paper ) ), value );
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Every key but IntroFilm is built here, e.g. MaskBalances is stored as
    /// "ww.prefs.MaskBalances".
    /// </summary>
    private static string Key( string name ) => "ww.prefs." + name;

    public PriceApiEnvironment PriceApiEnvironment
    {
        // An unset or unrecognised stored name falls back to Local.
        get => Enum.TryParse( PreferenceStore.Get( Key( nameof( PriceApiEnvironment ) ), "" ), out PriceApiEnvironment v )
            ? v : PriceApiEnvironment.Local;
        set
        {
            PreferenceStore.Set( Key( nameof( PriceApiEnvironment ) ), value.ToString() );
            Changed?.Invoke();
        }
    }

    public AssistantModelSize AssistantModel
    {
        // An unset or unrecognised stored name falls back to Small.
        get => Enum.TryParse( PreferenceStore.Get( Key( nameof( AssistantModel ) ), "" ), out AssistantModelSize v )
            ? v : AssistantModelSize.Small;
        set
        {
            PreferenceStore.Set( Key( nameof( AssistantModel ) ), value.ToString() );
            Changed?.Invoke();
        }
    }

    /// <remarks>The middle of the mobile tab bar.</remarks>
    public IReadOnlyList<PhonePage> PhoneBar
    {
        // The stored string is turned into slots by PhoneBar, which decides what an empty value
        // gives.
        get => TeldaRex.App.Services.PhoneBar.Slots( PreferenceStore.Get( Key( nameof( PhoneBar ) ), "" ) );
        set
        {
            PreferenceStore.Set( Key( nameof( PhoneBar ) ), TeldaRex.App.Services.PhoneBar.Save( value ) );
            Changed?.Invoke();
        }
    }

    /// <remarks>For the one-time tip about the tab bar.</remarks>
    public bool PhoneBarTipShown
    {
        get => PreferenceStore.Get( Key( nameof( PhoneBarTipShown ) ), false );
        // Unlike most setters here, this raises no Changed, so nothing redraws for it.
        set => PreferenceStore.Set( Key( nameof( PhoneBarTipShown ) ), value );
    }

    /// <remarks>On by default.</remarks>
    public bool IntroFilm
    {
        get => PreferenceStore.Get( IntroFilmKey, true );
        // Raises no Changed; whatever reads it must read the store again.
        set => PreferenceStore.Set( IntroFilmKey, value );
    }
}
