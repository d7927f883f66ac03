using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using TeldaRex.App.Components.Layout;
using TeldaRex.App.Components.Pages;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components;

/// <summary>
/// The app's router — kept in the shared project so every targeted platform uses the same composition
/// (route → page, not-found fallback) without each entry-point project maintaining its own copy.
/// <see cref="Platform"/> is the one platform seam this file reaches.
/// </summary>
public class Routes : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The gate wraps the whole router, so no route or layout is built until sign-in has
        // resolved.
        __builder.OpenComponent<AuthGate>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(2);
            __builder2.AddComponentParameter(3, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(global::TeldaRex.App.Components.Routes).Assembly));
            __builder2.AddComponentParameter(4, "NotFoundPage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(global::TeldaRex.App.Components.Pages.NotFound)));
            __builder2.AddAttribute(5, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder3) =>
            {
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(6);
                __builder3.AddComponentParameter(7, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder3.AddComponentParameter(8, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(global::TeldaRex.App.Components.Layout.MainLayout)));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(9, "\r\n            ");
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(10);
                __builder3.AddComponentParameter(11, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                // After each navigation, focus moves to the page's first h1, so screen readers
                // announce the new page.
                __builder3.AddComponentParameter(12, "Selector", "h1");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Subscribes and applies only once; a subscription on every render would stack handlers.
        if (!firstRender)
        {
            return;
        }

        // The device's insets change with rotation and split view.
        Platform.DisplayChanged += OnDisplayChanged;

        await ApplySafeAreaAsync();
    }

    /// <summary>
    /// DisplayChanged may arrive off the renderer's context, so the update is marshalled through
    /// InvokeAsync.
    /// </summary>
    void OnDisplayChanged() => InvokeAsync(ApplySafeAreaAsync);

    /// <summary>Reads the platform's cut-outs and publishes them to the page.</summary>
    async Task ApplySafeAreaAsync()
    {
        // When the platform reports no measurement, nothing is sent and the page keeps its current
        // values.
        if (Platform.MeasureSafeArea() is not (var top, var bottom))
        {
            return;
        }

        try
        {
            // Sends the top and bottom insets for the page to apply; Login's CSS pads by
            // --safe-top and --safe-bottom.
            await JS.InvokeVoidAsync("teldaRex.setSafeArea", top, bottom);
        }
        catch (JSDisconnectedException)
        {
            // Mid-reload: the connection can go away while this is still pending. Apply next time.
        }
    }

    public void Dispose()
    {
        // Without this, the platform service would keep the disposed component reachable and still
        // call it.
        Platform.DisplayChanged -= OnDisplayChanged;
    }

    [Inject] IAppPlatform Platform { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
}
