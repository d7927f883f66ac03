namespace TeldaRex.Application.Maintenance;

/// <summary>
/// Why a backup was taken — recorded in its manifest, which is what makes the older untagged archives lose the join to a point in the audit timeline.
/// </summary>
public enum BackupTrigger
{
    /// <summary>The settings screen button.</summary>
    Manual,

    /// <summary>The auto-backup pass that runs before a restore applies.</summary>
    BeforeRestore,

    /// <summary>The auto-backup pass that runs before a clear.</summary>
    BeforeClear,

    /// <summary>The cloud pull, which snapshots local data before overwriting it. Reserved: no caller yet.</summary>
    BeforeCloudPull,

    /// <summary>An Enough import — its own archive, not re-captured as user data.</summary>
    Imported,

    /// <summary>The pass that runs at first launch of a new build: backs up the install's existing data before its first migration can run.</summary>
    BeforeUpgrade,
}
