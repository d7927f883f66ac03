namespace TeldaRex.App.Services;

/// <summary>
/// Abstracts the platform's on-device model so callers can check readiness and trigger a download
/// without knowing how it is stored.
/// </summary>
public interface IOnDeviceModel
{
    /// <summary>A short, human-readable hint at the on-device model's size.</summary>
    string ModelSizeHint { get; }

    /// <summary>Whether the on-device model is already set up on this device (downloaded + runnable).</summary>
    bool IsModelReady { get; }

    /// <summary>Downloads the model, reporting progress in 0..1.</summary>
    Task DownloadModelAsync(IProgress<double> progress, CancellationToken ct = default);
}
