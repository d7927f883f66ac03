using TeldaRex.Contracts;

namespace TeldaRex.App.Services;

/// <summary>
/// Which household the running app is operating on, and in which data mode.
/// </summary>
public sealed class AppSession
{
    public Guid HouseholdId { get; set; }

    /// <summary>The household one of whose members <see cref="GreetingName"/> is, captured with it.</summary>
    /// <remarks>
    /// Kept with the name so the two are set and cleared together.
    /// </remarks>
    public (Guid Household, string Name)? Greeting { get; set; }

    /// <remarks>
    /// <see langword="null"/> while nobody has been identified as the person using the app.
    /// </remarks>
    public Guid? SelfMemberId { get; set; }

    /// <summary>The name from <see cref="Greeting"/>, only while it belongs to the current household.</summary>
    public string? GreetingName
    {
        // A name captured for another household reads as null once HouseholdId moves on.
        get => Greeting is ( var id, var name ) && id == HouseholdId ? name : null;
    }

    /// <summary>
    /// The name shown until a household supplies its own.
    /// </summary>
    public string HouseholdName { get; set; } = "My Household";

    public DataMode Mode { get; set; }

    /// <remarks>Kept alongside <see cref="HouseholdId"/> so leaving another mode can go back to it.</remarks>
    public Guid RealHouseholdId { get; set; }
}
