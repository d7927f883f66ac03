using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Readiness for the on-device AI, stated plainly. It hides once everything is
/// ready, and it can be dismissed; the download carries on.
/// </summary>
public partial class ModelBanner : ComponentBase, IDisposable
{
    [Inject] private ModelProvisioner Models { get; set; } = default!;

    private bool _hidden;

    protected override void OnInitialized() => Models.Changed += OnChanged;

    /// <summary>Provision runs off the call chain in the background, so its
    /// progress arrives on a thread with no render context.</summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Progress is a 0-1 fraction; clamping keeps the bar width and label within 0-100, so 0.456
    /// gives "46". Invariant culture keeps a dot, not a comma, inside the CSS width.
    /// </summary>
    private static string Percent(double p)
        => (Math.Clamp(p, 0, 1) * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unsubscribe so the provisioner, which outlives this banner, stops calling render on a
    /// disposed component.
    /// </summary>
    public void Dispose() => Models.Changed -= OnChanged;
}
