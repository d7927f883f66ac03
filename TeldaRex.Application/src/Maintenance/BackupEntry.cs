namespace TeldaRex.Application.Maintenance;

/// <summary>A backup as the screen shows it, with where it is kept.</summary>
public sealed record BackupEntry(string FileName, DateTimeOffset CreatedUtc, BackupTrigger Trigger, long SizeBytes, BackupPlace Where)
{
    /// <summary>
    /// Both counts as on the device and as in the cloud.
    /// </summary>
    public bool OnDevice => Where is BackupPlace.Device or BackupPlace.Both;

    public bool InCloud => Where is BackupPlace.Cloud or BackupPlace.Both;
}
