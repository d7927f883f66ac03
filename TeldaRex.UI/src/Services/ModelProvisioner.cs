namespace TeldaRex.App.Services;

/// <summary>
/// Owns the on-device bundle's lifecycle: downloads it once, reports its
/// progress and errors, and is what every screen asks before offering a
/// feature whose model is not ready yet.
/// </summary>
public sealed class ModelProvisioner
{
    private readonly Toasts _toasts;
    private readonly IAppPlatform _platform;

    private bool _announce = true;
    private bool _watchingNetwork;
    private readonly Lock _gate = new();

    public ModelProvisioner(OnDeviceModels models, Toasts toasts, IAppPlatform platform)
    {
        _toasts = toasts;
        _platform = platform;
        Model = new Slot("statement model", models.Statement);
        Embedder = new Slot("categorisation model", models.Categorisation);
    }

    /// <summary>The statement-reading model.</summary>
    public Slot Model { get; }

    /// <summary>
    /// The categorisation model, downloaded whenever the statement model is.
    /// </summary>
    public Slot Embedder { get; }

    public event Action? Changed;

    /// <summary>True when a download is waiting for a network we are allowed to
    /// spend on rather than one that charges per byte.</summary>
    public bool WaitingForUnmetered { get; private set; }

    /// <summary>Both models are on disk.</summary>
    public bool AllReady => Model.Ready && Embedder.Ready;

    public bool Busy => Model.Downloading || Embedder.Downloading;

    /// <summary>
    /// The last download error of either model, if any.
    /// </summary>
    public string? Error => Model.Error ?? Embedder.Error;

    /// <summary>Overall completion by download size, for the setup sheet.</summary>
    public double OverallProgress =>
        (Model.Ready ? 1 : Model.Progress) * 0.92
        + (Embedder.Ready ? 1 : Embedder.Progress) * 0.08;

    /// <summary>
    /// Kick the download of both models off when on-device extraction is
    /// selected and they are neither ready nor already downloading.  On a
    /// metered-only connection it waits for an unmetered network instead.
    /// Fire and forget: the caller intentionally does not await this method.
    /// </summary>
    public void StartIfNeeded()
    {
        // An E2E run must never reach for the network.
        if (TeldaRex.App.Services.E2eHarness.IsActive) return;
        var prefs = AiSettingsService.Load();
        if (prefs.Mode != TeldaRex.Application.Ingestion.AiExtractionMode.LocalEmbedded) return;
        if (AllReady || Busy) return;

        if (IsMeteredOnly())
        {
            // Don't spend a metered connection on a large model the user never
            // explicitly asked to download now.  No toast: the download resumes
            // once an unmetered network appears.
            WaitingForUnmetered = true;
            WatchNetwork();
            Changed?.Invoke();
            return;
        }

        // Failures are recorded on the slot by RunAsync.
        _ = EnsureAsync();
    }

    /// <summary>
    /// Download the missing models, the categorisation model first, then the
    /// statement model, and announce once when both are ready.
    /// </summary>
    public async Task EnsureAsync()
    {
        // Cleared before downloading, so a network change while this runs does not start
        // EnsureAsync again.
        WaitingForUnmetered = false;
        Changed?.Invoke();

        await DownloadAsync(Embedder);
        await DownloadAsync(Model);
        // _announce limits the ready toast to once per provisioner, even if EnsureAsync runs again
        // later.
        if (AllReady && _announce)
        {
            _announce = false;
            _toasts.Show("On-device AI is ready. Statements and policies are now read on this device.", null, null);
        }
    }

    /// <summary>
    /// Idempotent: a slot already finished, or one already running, is left
    /// alone.  Safe to call from launch, from the settings sheet, and from a
    /// retry button.
    /// </summary>
    public Task DownloadAsync(Slot slot)
    {
        using var scope = _gate.EnterScope();
        // Under the gate, a second caller gets the same running task instead of starting a
        // parallel download.
        return slot.Ready ? Task.CompletedTask : slot.Running ??= RunAsync(slot);
    }

    private async Task RunAsync(Slot slot)
    {
        slot.Downloading = true;
        slot.Error = null;
        slot.Progress = 0;
        Changed?.Invoke();

        // A large model reports in fine increments; notify only when the whole
        // percentage changes.
        var lastPercent = -1;
        try
        {
            var progress = new Progress<double>(p =>
            {
                slot.Progress = p;
                // Truncated, so 0.999 is still 99 and Changed fires at most about 101 times per
                // download.
                var percent = (int)(p * 100);
                if (percent == lastPercent) return;
                lastPercent = percent;
                Changed?.Invoke();
            });

            // Runs on the thread pool with no token, so a started download can't be cancelled from
            // here.
            await Task.Run(() => slot.Download(progress, CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Recorded rather than rethrown, because callers fire and forget; screens see it
            // through Error and Changed.
            slot.Error = $"The {slot.Name} did not download: {ex.Message}";
        }
        finally
        {
            // Running is cleared under the same gate, so a later DownloadAsync can start a retry
            // after a failure.
            using (_gate.EnterScope())
                slot.Running = null;
            slot.Downloading = false;
            Changed?.Invoke();
        }
    }

    private bool IsMeteredOnly()
    {
        // A failing platform check counts as not metered, so the download goes ahead.
        try { return _platform.IsMeteredOnly; }
        catch { return false; }
    }

    private void WatchNetwork()
    {
        // The handler is subscribed only once, however often StartIfNeeded finds a metered-only
        // connection.
        if (_watchingNetwork) return;
        _watchingNetwork = true;
        _platform.NetworkChanged += () =>
        {
            if (WaitingForUnmetered && !IsMeteredOnly()) _ = EnsureAsync();
        };
    }

    public sealed class Slot(string name, IOnDeviceModel model)
    {
        public string Name { get; } = name;
        public string SizeHint => model.ModelSizeHint;
        public bool Ready => model.IsModelReady;

        public bool Downloading { get; internal set; }
        public double Progress { get; internal set; }
        public string? Error { get; internal set; }

        internal Task? Running { get; set; }

        internal Task Download(IProgress<double> progress, CancellationToken ct) =>
            model.DownloadModelAsync(progress, ct);
    }
}
