namespace TeldaRex.App.Services;

/// <summary>
/// Which member's accounts are on screen. "Household" is the default and needs no store.
/// </summary>
public sealed class PersonView
{
    /// <summary>
    /// Starts at Guid.Empty, so until Set is called every real household reads as whole-household.
    /// </summary>
    private Guid _household;
    private Guid? _member;

    /// <summary>Raised when the scoping actually changes, so open pages can reload.</summary>
    public event Action? Changed;

    /// <summary>The selected member for this household, or <c>null</c> for the whole household.</summary>
    public Guid? For(Guid householdId) => householdId == _household ? _member : null;

    /// <summary>
    /// Only one household is remembered; selecting a member in another household drops the earlier
    /// household's choice.
    /// </summary>
    public void Set(Guid householdId, Guid? memberId)
    {
        // Setting the same pair again raises nothing, so pages do not reload for a no-op.
        if (householdId == _household && memberId == _member)
            return;

        _household = householdId;
        _member = memberId;
        Changed?.Invoke();
    }
}
