namespace TeldaRex.Application.Maintenance;

/// <summary>Where a backup archive lives. An entry that exists in both places (by name, size and content hash) is <see cref="Both"/> — the reconcile pass that materialises that is a separate deliverable, not the service's.</summary>
public enum BackupPlace
{
    /// <summary>
    /// An archive found in both places with the same name, size and hash is reported as Both, not
    /// as two entries.
    /// </summary>
    Device,
    Cloud,
    Both
}
