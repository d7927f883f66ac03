// Stand-in for the MAUI head's statement-model IOnDeviceModel (none is in the program): nothing can be
// downloaded here, so the model is never present.
using TeldaRex.App.Services;

namespace TeldaRex.Host;

public sealed class AbsentOnDeviceModel : IOnDeviceModel
{
    public string ModelSizeHint => "not available in this host";

    public bool IsModelReady => false;

    public Task DownloadModelAsync(IProgress<double> progress, CancellationToken ct = default) =>
        Task.FromException(new NotSupportedException("On-device models cannot be downloaded in this host."));
}
