namespace TeldaRex.Application.Maintenance;

/// <summary>One snapshot in the backup folder.</summary>
/// <param name="FilePath">Full path to the snapshot.</param>
/// <param name="CreatedUtc">When it was taken.</param>
/// <param name="Trigger">Why it was taken.</param>
/// <param name="SizeBytes">On-disk size.</param>
public sealed record DatabaseBackup(string FilePath, DateTimeOffset CreatedUtc, BackupTrigger Trigger, long SizeBytes)
{
    /// <summary>File name without the folder.</summary>
    public string FileName => Path.GetFileName(FilePath);
}

/// <summary>Where the app keeps its snapshots.</summary>
/// <param name="DirectoryPath">Folder holding the snapshots.</param>
public sealed record DatabaseBackupLocation(string DirectoryPath);
