using TeldaRex.App.Services;
using TeldaRex.Contracts;

namespace TeldaRex.App.Services;

/// <summary>
/// The single transient message the app can show.
/// </summary>
/// <remarks>
/// "Nothing is deleted behind your back": the page already deleted when these appear, so the
/// toast names what happened and, when there is anything to give back, offers it.
/// </remarks>
/// <param name="Id">Assigned in sequence, so a fast double-action shows two bars rather than
/// collapsing one.</param>
/// <param name="Text">The outcome, as the user would sentence it.</param>
/// <param name="Undo">The reversal, or <see langword="null"/> when there is genuinely nothing to give
/// back. An honest toast and no button beats a fake one.</param>
/// <param name="UndoLabel">Phrased as the <i>reversal</i>: "Undo removal", never "Remove".</param>
public sealed record Toast(int Id, string Text, Func<Task>? Undo, string UndoLabel = "Undo");

/// <summary>
/// The app's async toast and the one place that raises it — the
/// shell reads <see cref="Current"/>.
/// </summary>
/// <remarks>
/// <para>
/// One at a time, and a new one replaces the last — only the newest message is awaiting anything.
/// </para>
/// <para>
/// It holds <i>closures</i>, not an outcome, so the UI layer stays transport-agnostic.
/// </para>
/// </remarks>
public sealed class Toasts
{
    /// <summary>Long enough to reach for Undo, short enough to stay out of the way.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Only ever incremented, so every toast gets an id no earlier toast had; the first shown is 1,
    /// and Dismiss compares against it.
    /// </summary>
    int _next;

    /// <summary>
    /// Raised on <b>every</b> change, showing or clearing alike.
    /// </summary>
    public event Action? Changed;

    /// <summary>The one message on screen, or <see langword="null"/>.</summary>
    public Toast? Current { get; private set; }

    /// <summary>
    /// Shows a message, replacing any that is there.
    /// </summary>
    /// <param name="undo">What to run when Undo is pressed.</param>
    /// <param name="label">The button's name, phrased as the act being reversed.</param>
    public void Show(string text, Func<Task>? undo = null, string? label = null)
    {
        // Pre-increment before building the record, so ids start at 1 and a replacement can never
        // share its predecessor's id. A null label falls back to "Undo", matching the record's
        // default.
        Current = new Toast(++_next, text, undo, label ?? "Undo");
        Changed?.Invoke();
    }

    /// <summary>Clears the message — by a click, a timeout, or the shell navigating away.</summary>
    /// <remarks>
    /// The <paramref name="id"/> guard is what lets a toast be dismissed <i>twice</i>: once on Undo,
    /// and once when its timer fires a moment later. Without it, timing out a message that had
    /// already been replaced would clear its <i>successor</i>.
    /// </remarks>
    public void Dismiss(int id)
    {
        // A stale id, or any id when nothing is showing, is a no-op and raises no Changed, so a
        // late timer after Undo or after a replacement leaves the screen alone.
        if (Current?.Id != id)
        {
            return;
        }

        Current = null;
        Changed?.Invoke();
    }
}
