using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TeldaRex.App.Services;
using TeldaRex.Application.Identity;

namespace TeldaRex.App.Components;

/// <summary>
/// Chooses the surface by who the app's user is.
/// </summary>
/// <remarks>
/// <para>
/// The session begins <i>here</i>, before the child content is ever instantiated: until the gate is
/// ready, only the splash renders.
/// </para>
/// <para>
/// The silent sign-in runs while the splash is still up — so a returning, signed-in visitor lands
/// straight on their data, rather than flashing the sign-in screen while the refreshed token arrives.
/// </para>
/// </remarks>
public class AuthGate : ComponentBase, IDisposable
{
    /// <summary>
    /// False until the silent sign-in attempt and any session start have finished; while false only
    /// the splash renders and ChildContent is never instantiated.
    /// </summary>
    bool _ready;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!_ready)
        {
            __builder.AddMarkupContent(0, "<div class=\"app-splash\"><span class=\"app-splash__spark\">✦</span><span class=\"app-splash__word\">TeldaRex</span></div>");
            return;
        }

        if (Auth.IsSignedIn)
        {
            __builder.AddContent(1, ChildContent);
            return;
        }

        __builder.OpenComponent<Login>(2);
        __builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the awaited sign-in so a change raised during it still triggers a
        // re-render; Dispose removes it.
        Auth.Changed += OnChanged;

        var user = await Identity.TrySignInSilentAsync();

        if (user is not null)
        {
            await Session.BeginAsync(user);
        }

        // Set only after BeginAsync completes, so signed-in content never renders against a
        // session that has not begun. If either await throws, this line is never reached.
        _ready = true;
    }

    /// <summary>
    /// Changed may fire off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only once, and only after the gate has decided what to show.
        if (!_ready || FirstScreen.IsShown)
        {
            return;
        }

        // Marked before the await, so a render arriving while the interop call is pending cannot
        // run this block a second time.
        FirstScreen.MarkShown();

        // Only under the test harness: it signals that the first screen has replaced the splash.
        if (E2eHarness.IsActive)
        {
            try
            {
                await JS.InvokeVoidAsync("teldaRex.endIntro");
            }
            catch (JSException)
            {
                // A throw here would fault the whole shell for a cosmetic marker.
            }
        }
    }

    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] SessionStartup Session { get; set; } = default!;
    [Inject] AuthState Auth { get; set; } = default!;
    [Inject] ICloudIdentityService Identity { get; set; } = default!;

    public void Dispose()
    {
        Auth.Changed -= OnChanged;
    }
}
