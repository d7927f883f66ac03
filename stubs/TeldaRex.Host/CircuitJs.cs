// Stand-in for the BlazorWebView's one page: the process-wide HostPlatform reaches the browser page
// (circuit) whose event it is serving through this, since JS lives per circuit.
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.JSInterop;

namespace TeldaRex.Host;

public sealed class CircuitJs(IJSRuntime js) : CircuitHandler
{
    private static readonly AsyncLocal<IJSRuntime?> Current = new();

    public static IJSRuntime Require() =>
        Current.Value ?? throw new InvalidOperationException("No page is open to ask.");

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(
        Func<CircuitInboundActivityContext, Task> next) => async context =>
    {
        Current.Value = js;
        await next(context);
    };
}
