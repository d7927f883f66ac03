namespace TeldaRex.App.Services;

/// <summary>The things shared code needs from the host it runs on.</summary>
/// <remarks>
/// Some hosts can give more than others: a desktop process can relaunch itself, a
/// browser cannot and the caller says so.
/// </remarks>
public interface IAppPlatform
{
    /// <summary>Where this host keeps the app's data.</summary>
    string AppDataDirectory { get; }

    /// <summary>
    /// The store argument names a separate preference area; keys in different stores do not
    /// collide.
    /// </summary>
    T GetPreference<T>( string key, T defaultValue, string store );

    void SetPreference<T>( string key, T value, string store );

    void RemovePreference( string key, string store );

    /// <summary>Whether the host can relaunch itself.</summary>
    bool CanRestart { get; }

    /// <summary>Relaunches the host, for settings only the next process reads.</summary>
    void Restart();

    /// <summary>The top and bottom safe-area insets, or <see langword="null"/> where the host cannot know.</summary>
    (double Top, double Bottom)? MeasureSafeArea();

    /// <summary>Raised when the display changes while the process runs.</summary>
    event Action DisplayChanged;

    /// <summary>Whether running elevated is what stops notifications appearing.</summary>
    bool NotificationsBlockedByElevation { get; }

    /// <summary>One document, with <see langword="null"/> when nothing was chosen; <paramref name="kind"/> says what sort of file is wanted.</summary>
    Task<PickedFile?> PickFileAsync( string title, PickKind kind = PickKind.Any );

    /// <summary>Several documents at once, empty when nothing was chosen.</summary>
    Task<IReadOnlyList<PickedFile>> PickFilesAsync( string title );

    /// <summary>Whether there is a camera to ask.</summary>
    bool CanCapturePhoto { get; }

    /// <summary>Takes a photograph and returns it, <see langword="null"/> when none was taken.</summary>
    Task<PickedFile?> CapturePhotoAsync( string title );

    /// <summary>Opens a file in its default application.</summary>
    Task OpenFileAsync( string path, string fileName );

    /// <summary>Whether the only connections here are metered ones.</summary>
    bool IsMeteredOnly { get; }

    /// <summary>Raised when the machine's connectivity changes, so scheduled work can ask whether to run now.</summary>
    event Action NetworkChanged;


    /// <summary>The running version.</summary>
    public string AppVersion => "";

    /// <summary>The running build, or nothing where the host cannot say.</summary>
    public string AppBuild => "";
}

/// <summary>A document handed over by the host: its name, its content type and a way to read it.</summary>
public sealed record PickedFile( string FileName, string ContentType,
    Func<Task<Stream>> OpenReadAsync );

/// <summary>
/// Where the one host in this process is reached from, for code that cannot take
/// <see cref="IAppPlatform"/> through its constructor.
/// </summary>
public static class AppPlatform
{
    static IAppPlatform? _current;

    public static IAppPlatform Current
    {
        // Throws rather than returning null so a host that never set it fails at first use.
        get => _current ?? throw new InvalidOperationException( "The host has not set AppPlatform.Current yet." );
        set => _current = value;
    }
}
