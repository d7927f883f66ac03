namespace TeldaRex.App.Services;

/// <summary>What the add-by-hand sheet opens with; every value is optional.</summary>
public sealed record AddPrefill(
    Nullable<Guid> AccountId = default, Nullable<decimal> Amount = default,
    Nullable<bool> MoneyIn = default, Nullable<DateOnly> Date = default,
    string? Description = null, Nullable<Guid> CategoryId = default,
    string? Symbol = null, Nullable<decimal> Quantity = default, Nullable<bool> Sell = default );

/// <summary>Raises or lowers the add-one-by-hand sheet from anywhere it is needed.</summary>
/// <remarks>
/// <para>
/// <see cref="Generation"/> turns every open into something new, so the same mode asked
/// for a second time starts over rather than carrying what the last attempt left behind.
/// </para>
///
/// <para>
/// <see cref="Close"/> raises nothing when nothing is open, so a repeated close does not
/// notify listeners again.
/// </para>
/// </remarks>
public sealed class AddFlow
{
    public bool IsOpen { get; private set; }

    public string? Mode { get; private set; }

    public int Generation { get; private set; }

    public AddPrefill? Prefill { get; private set; }

    public event Action? Changed;

    /// <summary>Told when something was added, which is different from the sheet closing.</summary>
    public event Action? Saved;

    public void Open( string? mode = null, AddPrefill? prefill = null )
    {
        // Mode and prefill are replaced, not merged, so an open without prefill clears the last
        // one.
        Mode = mode;
        Prefill = prefill;
        IsOpen = true;
        // Bumped even when the mode is unchanged, so a reopen of the same mode still counts as
        // new.
        Generation++;
        Changed?.Invoke();
    }

    /// <summary>Tells whatever is on show that something was entered, so it can recount.</summary>
    public void NotifySaved() => Saved?.Invoke();

    public void Close()
    {
        // Keeps a second close from raising Changed again.
        if ( !IsOpen )
        {
            return;
        }

        IsOpen = false;
        Mode = null;
        Prefill = null;
        Changed?.Invoke();
    }
}
