// Stand-in for one account's OneDrive app folder: its blobs are the files of a folder, each with the
// eTag and cTag of its last upload in .tags/ beside them.
namespace TeldaRex.CloudDrive;

/// <summary>An item as Graph describes it, in the fields OneDriveSyncStore reads.</summary>
public sealed record DriveItem(string Name, long Size, string ETag, string CTag, DateTimeOffset LastModifiedDateTime);

public sealed class DriveFolder(string folder)
{
    // One writer at a time across all folders: an If-Match check and its replace are one step.
    private static readonly Lock Gate = new();

    private string Tags => Path.Combine(folder, ".tags");

    // A name is one path segment on disk, whatever it holds.
    private string PathOf(string name) => Path.Combine(folder, Uri.EscapeDataString(name));

    private string TagsOf(string name) => Path.Combine(Tags, Uri.EscapeDataString(name));

    public DriveItem? Info(string name)
    {
        lock (Gate) return File.Exists(PathOf(name)) ? Item(PathOf(name)) : null;
    }

    public IReadOnlyList<DriveItem> List()
    {
        lock (Gate)
            return Directory.Exists(folder) ? [.. Directory.GetFiles(folder).Order(StringComparer.Ordinal).Select(Item)] : [];
    }

    public Stream? Open(string name)
    {
        lock (Gate) return File.Exists(PathOf(name)) ? File.OpenRead(PathOf(name)) : null;
    }

    /// <summary>A file to receive an upload's bytes before it replaces the item.</summary>
    public string NewTemp()
    {
        Directory.CreateDirectory(Tags);
        return Path.Combine(Tags, Guid.NewGuid().ToString("N") + ".upload");
    }

    /// <summary>Puts the uploaded file in place under a new eTag and cTag; null (nothing written) when
    /// <paramref name="ifMatch"/> is given and is not the item's eTag, or the item is missing.</summary>
    public DriveItem? Replace(string name, string uploaded, string? ifMatch)
    {
        lock (Gate)
        {
            if (ifMatch is not null && (!File.Exists(PathOf(name)) || File.ReadAllLines(TagsOf(name))[0] != ifMatch))
            {
                File.Delete(uploaded);
                return null;
            }
            var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            File.Move(uploaded, PathOf(name), overwrite: true);
            File.WriteAllLines(TagsOf(name), [$"\"{{{id}}},1\"", $"\"c:{{{id}}},1\""]);
            return Item(PathOf(name));
        }
    }

    public bool Delete(string name)
    {
        lock (Gate)
        {
            if (!File.Exists(PathOf(name))) return false;
            File.Delete(PathOf(name));
            File.Delete(TagsOf(name));
            return true;
        }
    }

    private DriveItem Item(string path)
    {
        var file = new FileInfo(path);
        var tags = File.ReadAllLines(Path.Combine(Tags, file.Name));
        return new DriveItem(Uri.UnescapeDataString(file.Name), file.Length, tags[0], tags[1], file.LastWriteTimeUtc);
    }
}
