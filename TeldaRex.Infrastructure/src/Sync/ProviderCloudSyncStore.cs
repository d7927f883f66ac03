/*
 * Forwards each cloud-store call to the OneDrive or Google Drive store, chosen by the identity
 * service's active provider on every call. Availability checks report false when no provider is
 * active, while the file operations throw.
 */
using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;

namespace TeldaRex.Infrastructure.Sync;

/// <summary>
/// Routes <see cref="ICloudSyncStore"/> to whichever cloud backend is currently connected, so the rest
/// of the sync engine and UI stay unaware of the provider.
/// </summary>
public sealed class ProviderCloudSyncStore : ICloudSyncStore
{
    private readonly ICloudIdentityService identity;
    private readonly OneDriveSyncStore oneDrive;
    private readonly GoogleDriveSyncStore googleDrive;

    public ProviderCloudSyncStore(ICloudIdentityService identity, OneDriveSyncStore oneDrive, GoogleDriveSyncStore googleDrive)
    {
        this.identity = identity;
        this.oneDrive = oneDrive;
        this.googleDrive = googleDrive;
    }

    /// <summary>
    /// This is evaluated on each access, so switching accounts redirects the very next call.
    /// </summary>
    private ICloudSyncStore? Active => identity.ActiveProvider switch
    {
        CloudProvider.Microsoft => oneDrive,
        CloudProvider.Google => googleDrive,
        _ => null,
    };

    /// <summary>
    /// With no active store this returns a completed false task instead of throwing.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken ct = default) =>
        Active?.IsAvailableAsync(ct) ?? Task.FromResult(false);

    public Task<CloudBlobInfo?> GetInfoAsync(string blobName, CancellationToken ct = default) =>
        Require().GetInfoAsync(blobName, ct);

    public Task DownloadAsync(string blobName, string destinationPath, CancellationToken ct = default) =>
        Require().DownloadAsync(blobName, destinationPath, ct);

    public Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, string? ifMatch, CancellationToken ct = default) =>
        Require().UploadAsync(blobName, sourcePath, ifMatch, ct);

    public Task<IReadOnlyList<CloudBlob>> ListAsync(string namePrefix, CancellationToken ct = default) =>
        Require().ListAsync(namePrefix, ct);

    public Task DeleteAsync(string blobName, CancellationToken ct = default) =>
        Require().DeleteAsync(blobName, ct);

    /// <summary>
    /// Any provider value other than the two mapped ones throws here, before a store method is
    /// reached.
    /// </summary>
    private ICloudSyncStore Require() => Active
        ?? throw new InvalidOperationException("Not signed in — there is no cloud to sync with.");
}
