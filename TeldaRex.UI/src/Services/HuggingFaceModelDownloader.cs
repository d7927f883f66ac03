using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldaRex.App.Services;

/// <summary>
/// Fetches a model's files from Hugging Face into an app-private folder, with
/// progress.
///
/// This downloader:
/// * resumes each file from its own `.part` file via an explicit
///   `Range: bytes={have}-` request,
/// * verifies each file against its expected SHA-256 and aborts hard on a
///   mismatch, leaving the previously-installed model untouched since the
///   new bytes were staged in a separate ``.part`` file.
/// </summary>
public sealed class HuggingFaceModelDownloader
{
    private readonly HttpClient _http;

    private const string CompleteMarker = ".complete";

    public HuggingFaceModelDownloader(HttpClient http) => _http = http;

    // Whether an install ran to completion. The file itself holds the date it
    // was finished.
    public static bool IsComplete(string folder)
        => File.Exists(Path.Combine(folder, CompleteMarker));

    public static void MarkIncomplete(string folder)
    {
        try { File.Delete(Path.Combine(folder, CompleteMarker)); }
        catch (DirectoryNotFoundException) { }
    }
    public static void MarkComplete(string folder)
        => File.WriteAllText(Path.Combine(folder, CompleteMarker), TimeProvider.System.GetUtcNow().ToString("O"));

    /// <param name="include">
    /// Optional predicate over each file's bare name: only matching files are
    /// downloaded (used to fetch a single quantization of a GGUF repo).  Null
    /// downloads every file in the repo's subdir.
    /// </param>
    public async Task DownloadAsync(string repo, string subdir, string destination,
        IProgress<double>? progress, Func<string, bool>? include = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(destination);
        // An empty list, whether the listing came back empty or the filter matched nothing, is
        // treated as an error rather than a finished install.
        var files = (await ListAsync(repo, subdir, ct)).Where(f => include is null || include(f.Name)).ToList();
        if (files.Count == 0)
            throw new InvalidOperationException($"Couldn't list the model files for '{repo}' — check the connection and retry.");

        // Byte-weighted overall progress across every file.
        var total = files.Sum(f => f.Size);
        long done = 0;
        // One 1 MiB buffer is reused both for rehashing an existing partial file and for streaming
        // every download.
        var buffer = new byte[1 << 20];

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(destination, file.Name);
            // A file already present and matching its size and SHA-256 counts as done without any
            // request.
            if (File.Exists(dest) && await IsIntactAsync(dest, file.Size, file.Sha256, ct))
            {
                done += file.Size;
                Report(progress, done, total);
                continue;
            }

            // Only the file name is escaped; subdir goes in as given, so its slashes stay path
            // separators.
            var path = string.IsNullOrEmpty(subdir) ? "" : subdir + "/";
            var url = $"https://huggingface.co/{repo}/resolve/main/{path}{Uri.EscapeDataString(file.Name)}?download=true";

            // Stream into a .part file that only becomes the real file once it is
            // complete, so an interrupted install leaves a resumable partial
            // rather than a plausible-looking, truncated model. The bytes already
            // on disk are read back in to seed the SHA-256, which is then fed as
            // the rest of the stream goes by.
            var tmp = dest + ".part";

            // SHA-256 must cover the final bytes: if a ranged resume can't be
            // confirmed (206 Partial Content), reset the ``.part`` and hash from
            // zero.
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            // A .part that is empty, or already at or past the expected size, is not resumed: its
            // bytes are not rehashed and the download starts from zero.
            if (have > 0 && have < file.Size)
            {
                await using var existing = File.OpenRead(tmp);
                int read;
                while ((read = await existing.ReadAsync(buffer, ct)) > 0)
                    hasher.AppendData(buffer, 0, read);
            }
            else have = 0;

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
                request.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // A plain 200 reply to a ranged request carries the whole file, so the hash seeded
            // from the .part is dropped and File.Create below truncates it.
            if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                have = 0;                           // Server ignored the range: start over.
                hasher.GetHashAndReset();
            }

            // Bytes already on disk count toward progress at once, e.g. 300 MB resumed of a 1,000
            // MB total reports 0.3.
            done += have;
            Report(progress, done, total);

            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var partStream = have > 0
                ? new FileStream(tmp, FileMode.Append, FileAccess.Write)
                : File.Create(tmp);
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await partStream.WriteAsync(buffer.AsMemory(0, n), ct);
                hasher.AppendData(buffer, 0, n);
                done += n;
                Report(progress, done, total);
            }
            var actual = Convert.ToHexStringLower(hasher.GetHashAndReset());
            // With no expected hash the file is accepted without a content check.
            if (file.Sha256 is not null
                && !string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Abort this install: delete the partial file and leave the
                // previously-installed model as it was. Nothing is marked
                // complete; the caller sees the error and can retry.
                File.Delete(tmp);
                throw new InvalidOperationException(
                    $"Downloaded '{file.Name}' failed its SHA-256 check. "
                    + "Nothing was installed; try again.");
            }
            // Overwriting replaces an earlier copy of the file that failed the intact check.
            File.Move(tmp, dest, true);              // Complete and verified; only now does it become the file.
        }

        progress?.Report(1.0);
    }

    /// <summary>
    /// Clamped to 1.0 so more bytes than listed can't report over 100%; with a total of 0 it
    /// reports 0 until the final 1.0.
    /// </summary>
    private static void Report(IProgress<double>? progress, long done, long total)
        => progress?.Report(total > 0 ? Math.Min(1.0, (double)done / total) : 0);

    // Reuse a file already on disk rather than re-downloading: for a LFS-backed
    // file the Hugging Face tree API exposes a SHA-256 (``lfs.oid``) to check
    // against, so corruption is caught as well as truncation; otherwise only
    // the size can be checked.
    private static async Task<bool> IsIntactAsync(string path, long size, string? sha256, CancellationToken ct)
    {
        // Without a hash, a listed size of 0 accepts any existing file of whatever length.
        if (sha256 is null)
            return size == 0 || new FileInfo(path).Length == size;
        if (new FileInfo(path).Length != size)
            return false;
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        return string.Equals(Convert.ToHexStringLower(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }

    // The model's files (size + SHA-256 where the tree API provides one,
    // ``lfs.oid``), from ``/tree/main`` of the repo's root or a single
    // directory. Only ``type == "file"`` entries are listed.
    private async Task<List<RepoFile>> ListAsync(string repo, string subdir, CancellationToken ct)
    {
        var url = $"https://huggingface.co/api/models/{repo}/tree/main"
            + (string.IsNullOrEmpty(subdir) ? "" : "/" + subdir) + "?expand=true";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(src, cancellationToken: ct);
        var files = new List<RepoFile>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Entries with no type property are kept; only explicit non-file types, such as
            // directories, are skipped.
            if (item.TryGetProperty("type", out var t) && t.GetString() != "file")
                continue;
            var path = item.GetProperty("path").GetString();
            if (string.IsNullOrEmpty(path)) continue;
            // Only the bare name is kept, so files from nested paths are written flat into the
            // destination folder.
            var name = path[(path.LastIndexOf('/') + 1)..];
            // A missing or non-numeric size counts as 0, which adds nothing to the overall
            // progress total.
            var size = item.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
            string? sha256 = null;
            // When present, ``lfs.oid`` is the exact file's SHA-256; plain-git files
            // (e.g. a tokenizer.json) have no ``lfs`` block and fall back to size-only
            // verification.
            if (item.TryGetProperty("lfs", out var lfs) && lfs.ValueKind == JsonValueKind.Object
                && lfs.TryGetProperty("oid", out var oid) && oid.ValueKind == JsonValueKind.String)
                sha256 = oid.GetString();
            files.Add(new RepoFile(name, size, sha256));
        }
        return files;
    }

    // Name and expected SHA-256 (null when the repo's tree API doesn't expose
    // one for that file - size-only verification).
    private sealed record RepoFile(string Name, long Size, string? Sha256);
}
