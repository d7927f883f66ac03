/*
 * Shows the single current toast from the injected Toasts service and retires it on a timer.
 * OnInitialized subscribes OnChanged to the service's Changed event. Each change cancels the
 * previous timer, starts a new Lifetime delay bound to the current toast's Id, and schedules a
 * re-render. The render reads Toasts.Current, so nothing is drawn when it is null. Undo and the
 * cross both end in Toasts.Dismiss, and Dispose unsubscribes and cancels the pending timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// One slim card feedback strip at the bottom of the screen, above the floating dock — the theme's
/// .toast card, not the generic library toast. Only the latest <see cref="Toasts" /> entry is shown; a
/// new one replaces it. Carries an optional Undo button and a dismiss cross; each toast clears itself
/// after <see cref="Services.Toasts.Lifetime" />.
/// </summary>
public class Toaster : ComponentBase, IDisposable
{
    /// <summary>
    /// True while an Undo callback is being awaited; it disables the Undo button so it cannot be
    /// clicked again until the callback finishes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Source of the one pending auto-dismiss delay; it is replaced on every change, and cancelling
    /// it stops that delay's continuation from dismissing anything.
    /// </summary>
    private CancellationTokenSource? _timer;

    [Inject]
    private Toasts Toasts { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var t = Toasts.Current;
        if (t is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "toast");
            builder.AddAttribute(2, "role", "status");
            // Keying on the toast Id makes a replacement toast a new element rather than an update
            // of the old one, so the slide-up animation plays again.
            builder.SetKey(t.Id);

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "toast__text");
            builder.AddContent(5, t.Text);
            builder.CloseElement();

            if (t.Undo is not null)
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "class", "toast__undo");
                // The lambda captures this render's toast, so Undo acts on the toast that was
                // clicked even if Current has since moved on.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoAsync(t)));
                builder.AddAttribute(9, "disabled", _busy);
                builder.AddContent(10, t.UndoLabel);
                builder.CloseElement();
            }

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "toast__x");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toasts.Dismiss(t.Id)));
            builder.AddAttribute(14, "aria-label", "Dismiss");
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, nameof(Icon.Name), "x");
            builder.AddComponentParameter(17, nameof(Icon.Size), 13d);
            builder.CloseComponent();
            builder.CloseElement(); // x

            builder.CloseElement(); // toast
        }

        // A pill floating above the bottom edge (and above the mobile dock); only the latest shows, a
        // new one replaces it. Slides up.
        builder.AddMarkupContent(18, """
<style>
    /* left+right with an auto margin centres it while letting it size to its text; left:50% would
       cap shrink-to-fit at half the viewport and wrap three words onto three lines. */
    .toast { position:fixed; left:16px; right:16px; width:fit-content; margin:0 auto; bottom:calc(24px + var(--safe-bottom)); z-index:160;
        display:flex; align-items:center; gap:12px; padding:10px 12px 10px 16px; border-radius:13px;
        background:var(--brand-900); color:var(--on-brand); box-shadow:var(--shadow-pop); max-width:min(520px, calc(calc(100vw / var(--zoom, 1)) - 32px));
        animation:toast-in 220ms var(--reveal-ease); font-size:var(--step-sm); }
    .toast__text { min-width:0; }
    .toast__undo { background:none; border:1px solid rgba(255,255,255,0.35); color:var(--gold-300); font-weight:700; font-size:var(--step-xs);
        padding:5px 11px; border-radius:99px; cursor:pointer; font-family:var(--font-body); white-space:nowrap; }
    .toast__undo:hover:not(:disabled) { border-color:var(--gold-300); }
    .toast__x { background:none; border:none; color:rgba(255,255,255,0.7); cursor:pointer; display:inline-flex; padding:4px; }
    @keyframes toast-in { from { transform:translateY(12px); opacity:0; } to { transform:none; opacity:1; } }
    @media (max-width:760px){ .toast { bottom:calc(6.4rem + var(--safe-bottom)); } }
</style>
""");
    }

    protected override void OnInitialized()
    {
        // Pairs with the unsubscribe in Dispose; without this subscription the strip would never
        // re-render when a toast is added or dismissed.
        Toasts.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // Cancel first, so a timer started for an earlier toast cannot dismiss the one that
        // replaced it; the continuation below runs only when the delay ran to completion, not when
        // it was cancelled.
        _timer?.Cancel();
        var t = Toasts.Current;
        if (t is not null)
        {
            var cts = _timer = new CancellationTokenSource();
            // The dismissal names t.Id, captured now, not whatever is Current when the delay ends.
            // For example, if Lifetime elapses while toast A is still shown, Dismiss(A.Id) runs on
            // the component's dispatcher through InvokeAsync.
            Task.Delay(Toasts.Lifetime, cts.Token)
                .ContinueWith(_ => InvokeAsync(() => Toasts.Dismiss(t.Id)), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        // InvokeAsync moves the re-render onto the component's dispatcher, because the Changed
        // event may be raised from outside it.
        InvokeAsync(StateHasChanged);
    }

    private async Task UndoAsync(Toast t)
    {
        if (t.Undo is null) return;
        _busy = true;
        try
        {
            // If this throws, the finally block still clears the busy flag and dismisses the
            // toast.
            await t.Undo();
        }
        finally
        {
            _busy = false;
            Toasts.Dismiss(t.Id);
        }
    }

    public void Dispose()
    {
        Toasts.Changed -= OnChanged;
        // Cancelling stops a pending delay from calling Dismiss after the component has been
        // removed.
        _timer?.Cancel();
    }
}
