// Stand-in for the MAUI head's IAppPlatform (none is in TeldaRex.App): the platform as a browser page sees it.
// Preferences live in a JSON file of the data directory; files are picked through a file input in
// the page and opened by handing them to the browser.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;
using TeldaRex.App.Services;

namespace TeldaRex.Host;

public sealed class HostPlatform(string dataDirectory) : IAppPlatform
{
    private const long MaxFileSize = 200L * 1024 * 1024;
    private readonly string _prefsPath = Path.Combine(dataDirectory, "preferences.json");
    private readonly Lock _gate = new();
    private readonly ConcurrentDictionary<string, string> _opened = new();
    private JsonObject? _prefs;

    public string AppDataDirectory => dataDirectory;

    public T GetPreference<T>(string key, T defaultValue, string store)
    {
        lock (_gate) return Prefs()[Key(key, store)] is { } node ? node.Deserialize<T>()! : defaultValue;
    }

    public void SetPreference<T>(string key, T value, string store)
    {
        lock (_gate) { Prefs()[Key(key, store)] = JsonSerializer.SerializeToNode(value); Save(); }
    }

    public void RemovePreference(string key, string store)
    {
        lock (_gate) { Prefs().Remove(Key(key, store)); Save(); }
    }

    private static string Key(string key, string? store) => store is null ? key : store + "/" + key;

    private JsonObject Prefs() => _prefs ??=
        File.Exists(_prefsPath) ? JsonNode.Parse(File.ReadAllText(_prefsPath))!.AsObject() : [];

    private void Save() => File.WriteAllText(_prefsPath, _prefs!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    public bool CanRestart => false;

    public void Restart() => throw new NotSupportedException("A browser page cannot relaunch the host.");

    public (double Top, double Bottom)? MeasureSafeArea() => null;

    public event Action DisplayChanged { add { } remove { } }

    public bool NotificationsBlockedByElevation => false;

    public async Task<PickedFile?> PickFileAsync(string title, PickKind kind = PickKind.Any) =>
        (await PickAsync(kind switch
        {
            PickKind.Pdf => ".pdf,application/pdf",
            PickKind.PdfOrImage => ".pdf,application/pdf,image/*",
            _ => "",
        }, multiple: false)).FirstOrDefault();

    public Task<IReadOnlyList<PickedFile>> PickFilesAsync(string title) => PickAsync("", multiple: true);

    private async Task<IReadOnlyList<PickedFile>> PickAsync(string accept, bool multiple)
    {
        // No timeout: the user may take a while to choose.
        var files = await CircuitJs.Require().InvokeAsync<ChosenFile[]>("teldaRex.pickFiles", CancellationToken.None, accept, multiple);
        return [.. files.Select(f => new PickedFile(f.Name, f.Type, async () => await f.Data.OpenReadStreamAsync(MaxFileSize)))];
    }

    private sealed record ChosenFile(string Name, string Type, IJSStreamReference Data);

    public bool CanCapturePhoto => false;

    public Task<PickedFile?> CapturePhotoAsync(string title) => Task.FromResult<PickedFile?>(null);

    public async Task OpenFileAsync(string path, string fileName)
    {
        var token = Guid.NewGuid().ToString("N");
        _opened[token] = path;
        await CircuitJs.Require().InvokeVoidAsync("teldaRex.openFile", $"files/{token}/{Uri.EscapeDataString(fileName)}");
    }

    /// <summary>The file behind an address handed out by <see cref="OpenFileAsync"/>.</summary>
    public string? Opened(string token) => _opened.GetValueOrDefault(token);

    public bool IsMeteredOnly => false;

    public event Action NetworkChanged { add { } remove { } }
}
