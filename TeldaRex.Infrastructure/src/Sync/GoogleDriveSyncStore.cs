/*
 * Stores named blobs as files in the hidden Google Drive appDataFolder through Drive v3 REST
 * calls. Most operations first resolve a blob name to a Drive file id with FindAsync. ListAsync
 * instead pages through the whole folder. Each request is built with a fresh bearer token by
 * AuthorizeAsync, and failed responses become HttpRequestException through EnsureSuccessAsync.
 * Parse maps Drive metadata to CloudBlobInfo, using Drive's "version" as the ETag that UploadAsync
 * checks for optimistic concurrency.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;

namespace TeldaRex.Infrastructure.Sync;

/// <summary>
/// An <see cref="ICloudSyncStore"/> backed by the signed-in user's Google Drive "App Data
/// folder" (the hidden <c>appDataFolder</c> space, invisible outside TeldaRex).
/// Talks plain HTTPS to the Drive v3 API with the identity service's bearer token, using the
/// app's HttpClient.
/// </summary>
public sealed class GoogleDriveSyncStore(HttpClient http, ICloudIdentityService identity) : ICloudSyncStore
{
    private const string Api = "https://www.googleapis.com/drive/v3";
    private const string Upload = "https://www.googleapis.com/upload/drive/v3";
    /// <summary>
    /// The metadata fields requested by lookups, uploads and listings, so Parse always receives
    /// version, md5Checksum, size and modifiedTime.
    /// </summary>
    private const string Fields = "id,name,size,modifiedTime,md5Checksum,version";

    /// <summary>
    /// A non-Google active provider returns false without requesting a token.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
        => identity.ActiveProvider == CloudProvider.Google
           && await identity.GetAccessTokenAsync(ct) is not null;

    public async Task<CloudBlobInfo?> GetInfoAsync(string blobName, CancellationToken ct = default)
    {
        JsonElement? file = await FindAsync(blobName, ct);
        return file is not null ? Parse(file.Value) : null;
    }

    public async Task DownloadAsync(string blobName, string destinationPath, CancellationToken ct = default)
    {
        // A missing blob throws rather than leaving the destination untouched and returning
        // silently.
        JsonElement? file = await FindAsync(blobName, ct)
            ?? throw new FileNotFoundException($"'{blobName}' isn't in the Drive app folder.");
        string id = file.Value.GetProperty("id").GetString()!;

        using HttpRequestMessage req = await AuthorizeAsync(HttpMethod.Get, $"{Api}/files/{id}?alt=media", ct);
        using HttpResponseMessage res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // The request above uses ResponseHeadersRead, so the body is streamed into the file rather
        // than buffered. The status is checked before the file is created, so a failed download
        // never truncates an existing destination.
        await EnsureSuccessAsync(res, ct);

        // File.Create below overwrites any existing file at the destination.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using FileStream fs = File.Create(destinationPath);
        await res.Content.CopyToAsync(fs, ct);
    }

    public async Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, string? ifMatch, CancellationToken ct = default)
    {
        JsonElement? existing = await FindAsync(blobName, ct);
        // A null ifMatch means an unconditional write. Otherwise the newest file's version must
        // equal ifMatch. For example, if the caller read version "12" but the file is now "13", or
        // no file exists at all, a conflict is thrown.
        if (ifMatch is not null && (existing is null || Parse(existing.Value).ETag != ifMatch))
            throw new SyncConflictException();

        await using FileStream fs = File.OpenRead(sourcePath);
        HttpRequestMessage req;
        // An existing file gets a PATCH media upload that replaces its content and keeps its id. A
        // new blob needs a multipart POST carrying its name and appDataFolder parent.
        if (existing is not null)
        {
            string id = existing.Value.GetProperty("id").GetString()!;
            req = await AuthorizeAsync(HttpMethod.Patch, $"{Upload}/files/{id}?uploadType=media&fields={Fields}", ct);
            req.Content = new StreamContent(fs);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }
        else
        {
            req = await AuthorizeAsync(HttpMethod.Post, $"{Upload}/files?uploadType=multipart&fields={Fields}", ct);
            string metadata = JsonSerializer.Serialize(new { name = blobName, parents = new[] { "appDataFolder" } });
            // Drive expects the JSON metadata part first and the raw bytes second in a
            // multipart/related body.
            req.Content = new MultipartContent("related")
            {
                new StringContent(metadata, Encoding.UTF8, "application/json"),
                CreateOctetStream(fs),
            };
        }

        // Disposes the request from either branch. The file stream stays open until the method
        // returns, because the content reads from it while sending.
        using (req)
        {
            using HttpResponseMessage res = await http.SendAsync(req, ct);
            await EnsureSuccessAsync(res, ct);
            await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // The response is the updated file resource, so the caller gets the new version to
            // pass as its next ifMatch.
            return Parse(doc.RootElement);
        }
    }

    public async Task<IReadOnlyList<CloudBlob>> ListAsync(string namePrefix, CancellationToken ct = default)
    {
        var blobs = new List<CloudBlob>();
        string? pageToken = null;
        do
        {
            // No server-side query filter is used, so prefix matching happens below. Pages hold up
            // to 200 files, and nextPageToken is requested alongside the file fields.
            string url = $"{Api}/files?spaces=appDataFolder&pageSize=200&fields={Uri.EscapeDataString($"nextPageToken,files({Fields})")}"
                + (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using HttpRequestMessage req = await AuthorizeAsync(HttpMethod.Get, url, ct);
            using HttpResponseMessage res = await http.SendAsync(req, ct);
            await EnsureSuccessAsync(res, ct);
            await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("files", out JsonElement files))
                foreach (JsonElement file in files.EnumerateArray())
                {
                    string? name = file.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // The match is ordinal and case-insensitive. An empty prefix matches every
                    // named file.
                    if (name is not null && name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                        blobs.Add(new CloudBlob(name, Parse(file)));
                }
            // The loop stops on the first page whose response has no nextPageToken.
            pageToken = doc.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        } while (pageToken is not null);
        return blobs;
    }

    public async Task DeleteAsync(string blobName, CancellationToken ct = default)
    {
        JsonElement? file = await FindAsync(blobName, ct);
        if (file is null) return;                     // already gone
        string id = file.Value.GetProperty("id").GetString()!;
        using HttpRequestMessage req = await AuthorizeAsync(HttpMethod.Delete, $"{Api}/files/{id}", ct);
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        // A 404 here means the file vanished after the lookup, and it is treated like the earlier
        // "already gone" case.
        if (res.StatusCode == HttpStatusCode.NotFound) return;
        await EnsureSuccessAsync(res, ct);
    }

    /// <summary>The newest Drive file with this exact name in the app folder, or null.</summary>
    private async Task<JsonElement?> FindAsync(string blobName, CancellationToken ct)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        // not doubled again. For example, O'Neil becomes name = 'O\'Neil'. Trashed files are
        // excluded.
        string query = $"name = '{blobName.Replace("\\", "\\\\").Replace("'", "\\'")}' and trashed = false";
        // Newest-first ordering makes duplicate names resolve to the most recently modified file,
        // which is the only one used.
        string url = $"{Api}/files?spaces=appDataFolder&pageSize=10" +
                     $"&q={Uri.EscapeDataString(query)}&orderBy={Uri.EscapeDataString("modifiedTime desc")}" +
                     $"&fields={Uri.EscapeDataString($"files({Fields})")}";
        using HttpRequestMessage req = await AuthorizeAsync(HttpMethod.Get, url, ct);
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
        await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
        using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        if (!doc.RootElement.TryGetProperty("files", out JsonElement files) || files.GetArrayLength() == 0)
            return null;
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns.
        return files[0].Clone();
    }

    private static StreamContent CreateOctetStream(Stream stream) => new(stream)
    {
        Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
    };

    private async Task<HttpRequestMessage> AuthorizeAsync(HttpMethod method, string url, CancellationToken ct)
    {
        // A token is requested for every call. A null token means no signed-in user, so the
        // request fails before anything is sent.
        string token = await identity.GetAccessTokenAsync(ct)
            ?? throw new InvalidOperationException("Not signed in — can't reach Google Drive.");
        return new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
        };
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode)
            return;
        // The response body is included in the message to carry Drive's error details.
        string body = await res.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException($"Google Drive request failed ({(int)res.StatusCode} {res.StatusCode}): {body}");
    }

    private static CloudBlobInfo Parse(JsonElement file)
    {
        string? Arg(string name) => file.TryGetProperty(name, out var p) ? p.GetString() : null;
        // A missing version yields an empty ETag.
        string etag = Arg("version") ?? "";
        string? md5 = Arg("md5Checksum");
        // Drive reports size as a string. When it is absent or unparsable, the size is 0.
        long size = long.TryParse(Arg("size"), out long s) ? s : 0;
        DateTimeOffset modified = file.TryGetProperty("modifiedTime", out var mt) && mt.TryGetDateTimeOffset(out var d)
            ? d : DateTimeOffset.UtcNow;
        // When Drive gives no md5Checksum, the ETag fills that slot, so the checksum is never
        // null.
        return new CloudBlobInfo(etag, md5 ?? etag, size, modified);
    }
}
