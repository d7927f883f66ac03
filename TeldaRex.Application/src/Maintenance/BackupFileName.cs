using System.Globalization;
using System.Text.RegularExpressions;

namespace TeldaRex.Application.Maintenance;

/// <summary>
/// The ONE convention for what a backup file is called — on the device AND in
/// the cloud (the same name as on this device). This is the single thing both
/// use.
/// </summary>
/// <remarks>
/// A file name carries the when and the why, so a backup found on its own — in
/// a folder, in cloud storage — still says what it is. The date sorts the files
/// oldest to newest.
/// </remarks>
public static partial class BackupFileName
{
    /// <summary>The prefix every backup blob's name starts with in the cloud.</summary>
    public const string CloudPrefix = "backup-";

    /// <summary>
    /// A fixed-width, year-first stamp, so names sort in time order as plain strings, for example
    /// 20240315-091500.
    /// </summary>
    private const string Stamp = "yyyyMMdd-HHmmss";

    /// <summary>The backup's file name.</summary>
    public static string For(DateTimeOffset takenUtc, BackupTrigger trigger) =>
        $"teldarex-{takenUtc.UtcDateTime.ToString(Stamp, CultureInfo.InvariantCulture)}-{Token(trigger)}.db";

    /// <summary>
    /// Reads a file name back — the inverse of <see cref="For"/>. False when the
    /// name isn't one of ours, so a folder holding other files indexes cleanly.
    /// </summary>
    public static bool TryParse(string fileName, out DateTimeOffset createdUtc, out BackupTrigger trigger)
    {
        // Out values set to defaults before any early return.
        createdUtc = default;
        trigger = BackupTrigger.Manual;

        var match = Pattern().Match(fileName);

        // A name that is not ours returns false rather than throwing, so a folder holding other
        // files can still be indexed.
        if (match is null || !match.Success)
        {
            return false;
        }

        // The digits are read as UTC, the same way For wrote them. A match with an impossible date
        // such as month 13 fails here.
        if (!DateTime.TryParseExact(match.Groups[1].Value, Stamp, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
        {
            return false;
        }

        createdUtc = new DateTimeOffset(utc, TimeSpan.Zero);
        // An unknown token comes back as Manual, the same fallback Token uses for writing, so a
        // name with an unknown token still parses.
        trigger = FromToken(match.Groups[2].Value);
        return true;
    }

    /// <summary>The name a backup has as a cloud blob — the same file name, behind the prefix.</summary>
    public static string ToBlobName(string fileName)
    {
        return CloudPrefix + fileName;
    }

    /// <summary>The inverse: the file name of a backup's blob, or false for anything else.</summary>
    public static bool TryFileNameFromBlob(string blobName, out string fileName)
    {
        // The prefix is matched ignoring case; a blob whose name is only the prefix gives an empty
        // name and false.
        if (blobName.StartsWith(CloudPrefix, StringComparison.OrdinalIgnoreCase))
        {
            fileName = blobName[CloudPrefix.Length..];
            return fileName.Length > 0;
        }

        fileName = "";
        return false;
    }

    private static string Token(BackupTrigger trigger) => trigger switch
    {
        BackupTrigger.BeforeRestore => "prerestore",
        BackupTrigger.BeforeClear => "preclear",
        BackupTrigger.BeforeCloudPull => "prepull",
        BackupTrigger.BeforeUpgrade => "preupgrade",
        _ => "manual"
    };

    private static BackupTrigger FromToken(string token) => token switch
    {
        "prerestore" => BackupTrigger.BeforeRestore,
        "preclear" => BackupTrigger.BeforeClear,
        "prepull" => BackupTrigger.BeforeCloudPull,
        "preupgrade" => BackupTrigger.BeforeUpgrade,
        _ => BackupTrigger.Manual
    };

    /// <summary>
    /// Date group, lowercase token group, and an optional numeric suffix such as -2, which is
    /// matched and then dropped.
    /// </summary>
    [GeneratedRegex(@"^teldarex-(\d{8}-\d{6})-([a-z]+)(?:-\d+)?\.db$", RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();
}
