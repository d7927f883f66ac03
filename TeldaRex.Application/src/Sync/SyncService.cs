namespace TeldaRex.Application.Sync;

/// <summary>
/// What a device needs to know about the copy of its database the cloud currently holds.
/// </summary>
public sealed record CloudBlobInfo(string ETag, string CTag, long Size, DateTimeOffset LastModified);

/// <summary>
/// Another device saved to the cloud at the very instant this one was about to, and the cloud refused the stale version
/// rather than quietly keeping only one of them.
/// </summary>
public sealed class SyncConflictException : Exception
{
    /// <summary>
    /// Carries a fixed message, so a caller can show it as is without knowing which blob or
    /// versions collided.
    /// </summary>
    public SyncConflictException()
        : base("Another device saved to the cloud at the same moment; merging its changes first.")
    {
    }
}

/// <summary>One database file the cloud is holding, as named in a listing.</summary>
public sealed record CloudBlob(string Name, CloudBlobInfo Info);

/// <summary>
/// Moves a device's database file to and from wherever they chose to keep it, without the service's business logic
/// knowing or caring which provider that is.
/// </summary>
public interface ICloudSyncStore
{
    /// <summary>
    /// Whether the device is even signed in. Reported as a plain bool rather than thrown, because "not connected" is an
    /// expected state a device sits in, not an error.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    /// <summary>What the cloud's copy of <paramref name="blobName"/> currently is, without downloading it.</summary>
    Task<CloudBlobInfo> GetInfoAsync(string blobName, CancellationToken ct = default);

    /// <summary>
    /// Writes the cloud's copy of blobName to destinationPath on this device.
    /// </summary>
    Task DownloadAsync(string blobName, string destinationPath, CancellationToken ct = default);

    /// <summary>
    /// Sends the file and returns what the cloud now holds for it. With a token from <paramref name="ifMatch"/> the
    /// upload only lands if that exact version is still there; without one, an unconditional overwrite.
    /// </summary>
    Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, string? ifMatch, CancellationToken ct = default);

    /// <summary>Names and versions of every blob whose name starts with <paramref name="namePrefix"/>.</summary>
    Task<IReadOnlyList<CloudBlob>> ListAsync(string namePrefix, CancellationToken ct = default);

    /// <summary>Removes <paramref name="blobName"/> from the cloud.</summary>
    Task DeleteAsync(string blobName, CancellationToken ct = default);

    /// <summary>An unconditional upload, with no version match, for every caller that has nothing to check against.</summary>
    Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, CancellationToken ct = default) =>
        UploadAsync(blobName, sourcePath, ifMatch: null, ct);
}

/// <summary>
/// What a successful sync did, for a caller that wants to say so without reaching back into either database.
/// </summary>
public sealed record SyncMergeResult(int Applied, int Removed, int Kept, bool HadBase)
{
    /// <summary>
    /// Kept rows don't count here, so a merge that only kept what was already present reports no
    /// change.
    /// </summary>
    public bool ChangedAnything => Applied + Removed > 0;
}

/// <summary>
/// A sync that was refused, kept apart from <see cref="SyncConflictException"/> so a caller can tell it from any other
/// failure.
/// </summary>
public sealed class SyncRefusedException : InvalidOperationException
{
    /// <summary>
    /// The message is the caller's own reason for the refusal, passed through unchanged for
    /// display.
    /// </summary>
    public SyncRefusedException(string message)
        : base(message)
    {
    }
}

/// <summary>The device's own copy of one database's file, wherever the host keeps it.</summary>
public sealed record LocalDatabaseLocation(string DbPath);

/// <summary>
/// The cloud file name for each dataset's database.
/// </summary>
public static class SyncBlobs
{
    /// <summary>
    /// These names are what separates the real data from the sample data in the cloud; renaming
    /// either leaves devices unable to find what they saved before.
    /// </summary>
    public const string RealDb = "teldarex.db";
    public const string DemoDb = "teldarex-demo.db";

    /// <summary>
    /// Only Demo maps to the sample file; every other scope, including any added later, falls
    /// through to the real database's name.
    /// </summary>
    public static string For(SyncScope scope) => scope == SyncScope.Demo ? DemoDb : RealDb;
}
