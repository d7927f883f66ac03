using System.Diagnostics;
using TeldaRex.Application.Assistant;

namespace TeldaRex.App.Services;

/// <summary>
/// Owns the on-device assistant model: which one this device uses, whether its file is here,
/// fetching it from Hugging Face into the app data folder, and a short test run.
/// </summary>
public sealed class AssistantModelStore(ILocalLanguageModel runtime, HuggingFaceModelDownloader downloader,
    AppPreferences prefs, IAppPlatform platform) : IAssistantModelFiles
{
    /// <summary>Read once; the machine's memory does not change while the app runs.</summary>
    private static readonly long TotalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>A Mac Catalyst app counts as desktop; iOS and Android do not.</summary>
    public static bool IsDesktop { get; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsLinux();

    public event Action? Changed;

    public bool RuntimeAvailable => runtime.IsAvailable;
    public IReadOnlyList<string> Devices => runtime.Devices;

    /// <summary>Follows the size preference, so a new choice takes effect at once.</summary>
    public AssistantModelSpec Spec => AssistantModelChoice.Resolve(prefs.AssistantModel, IsDesktop, TotalMemory);

    public bool Downloading { get; private set; }
    public double Progress { get; private set; }
    public string? Error { get; private set; }
    public bool IsReady => ReadyModelPath is not null;

    /// <summary>Only once the downloader's completion marker is written does the file count as here.</summary>
    public string? ReadyModelPath
    {
        get
        {
            var spec = Spec;
            return HuggingFaceModelDownloader.IsComplete(FolderFor(spec)) ? Path.Combine(FolderFor(spec), spec.File) : null;
        }
    }

    public string StateDirectory => Path.Combine(platform.AppDataDirectory, "assistant", "state");
    public LocalModelOptions Options { get; } = new();
    public bool IsPhone => !IsDesktop;

    /// <summary>One folder per model file, so each size keeps its own completion marker.</summary>
    private string FolderFor(AssistantModelSpec spec) => Path.Combine(platform.AppDataDirectory, "assistant", Path.GetFileNameWithoutExtension(spec.File));

    /// <summary>
    /// Fetches the chosen model unless it is here or already coming. A failure is recorded in
    /// Error rather than thrown; the partial file stays behind and the next attempt resumes it.
    /// </summary>
    public async Task DownloadAsync()
    {
        if (Downloading || IsReady) return;
        var spec = Spec;
        var folder = FolderFor(spec);
        Downloading = true;
        Error = null;
        Progress = 0;
        Changed?.Invoke();

        // Notify only when the whole percentage changes, as ModelProvisioner does.
        var lastPercent = -1;
        var progress = new Progress<double>(p =>
        {
            Progress = p;
            if ((int)(p * 100) == lastPercent) return;
            lastPercent = (int)(p * 100);
            Changed?.Invoke();
        });
        try
        {
            // Off the caller's thread: resuming rehashes the partial file, which is gigabytes.
            await Task.Run(() => downloader.DownloadAsync(spec.Repo, "", folder, progress, name => name == spec.File));
            HuggingFaceModelDownloader.MarkComplete(folder);
        }
        catch (Exception ex)
        {
            Error = $"{spec.Name} did not download: {ex.Message}";
        }
        finally
        {
            Downloading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Loads the model in a session of its own, reads a short question, writes a short answer,
    /// then checks that the context saves and loads back. Throws InvalidOperationException when
    /// the model is not here or the runtime cannot open it.
    /// </summary>
    public async Task<AssistantModelTest> TestAsync()
    {
        var path = ReadyModelPath ?? throw new InvalidOperationException($"{Spec.Name} is not downloaded yet.");
        var clock = Stopwatch.StartNew();
        using var session = await runtime.OpenAsync(path, Options);
        var loadSeconds = clock.Elapsed.TotalSeconds;

        // The ChatML form LocalAssistantModel prompts in.
        clock.Restart();
        await session.AppendAsync("<|im_start|>user\nIn one sentence, why keep an emergency fund?<|im_end|>\n<|im_start|>assistant\n", true);
        var prefill = session.Position / clock.Elapsed.TotalSeconds;

        var read = session.Position;
        var answer = "";
        clock.Restart();
        await foreach (var piece in session.GenerateAsync(64, new Sampling()))
            answer += piece;
        var decode = (session.Position - read) / clock.Elapsed.TotalSeconds;

        var held = session.Position;
        var state = Path.Combine(StateDirectory, "test.state");
        var saved = await session.SaveAsync(state) > 0;
        session.Rewind(0);
        var restored = saved && await session.LoadAsync(state) && session.Position == held;
        File.Delete(state);

        return new AssistantModelTest(prefill, decode, loadSeconds, restored, answer.Trim());
    }
}
