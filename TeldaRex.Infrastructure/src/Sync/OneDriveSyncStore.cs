/*
 * Stores, reads, lists and deletes named files in the app's OneDrive folder through Microsoft
 * Graph HTTP calls. Each operation gets its request from AuthorizeAsync, which asks the identity
 * service for a bearer token every time and throws if there is none, then sends it on the shared
 * HttpClient. Expected status codes such as 404, and 412 on a conditional upload, become results
 * or a conflict exception, and every other failure goes to EnsureSuccessAsync, which throws with
 * the status and body. Item metadata is turned into CloudBlobInfo by Parse, and listing follows
 * paging links until none is left.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;

namespace TeldaRex.Infrastructure.Sync;

/// <summary>
/// The OneDrive implementation of <see cref="ICloudSyncStore"/>: blobs in the app's own folder
/// (<c>/drive/special/approot</c> — no extra consent), addressed by item id, paged listing by name
/// prefix (matched client-side, so it doesn't depend on server-side filter support).
/// Access comes from the consumer-account identity; a request whose token could not be acquired fails fast.
/// </summary>
public sealed class OneDriveSyncStore : ICloudSyncStore
{
    private readonly HttpClient http;
    private readonly ICloudIdentityService identity;
    private const string Graph = "https://graph.microsoft.com/v1.0";

    public OneDriveSyncStore(HttpClient http, ICloudIdentityService identity)
    {
        this.http = http;
        this.identity = identity;
    }

    /// <summary>
    /// Both conditions must hold, and because &amp;&amp; short-circuits, no token is requested
    /// while another provider is active.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default) =>
        identity.ActiveProvider == CloudProvider.Microsoft
        && await identity.GetAccessTokenAsync(ct) is not null;

    public async Task<CloudBlobInfo?> GetInfoAsync(string blobName, CancellationToken ct = default)
    {
        using var req = await AuthorizeAsync(HttpMethod.Get, ItemUrl(blobName), ct);
        using var res = await http.SendAsync(req, ct);
        // A missing blob gives null instead of an exception, so callers can tell "not uploaded
        // yet" apart from a failure.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(res, ct);
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return Parse(doc.RootElement);
    }

    public async Task DownloadAsync(string blobName, string destinationPath, CancellationToken ct = default)
    {
        // The ":/content" suffix addresses the file's bytes rather than its metadata.
        using var req = await AuthorizeAsync(HttpMethod.Get, ItemUrl(blobName) + ":/content", ct);
        // ResponseHeadersRead returns once the headers arrive, so the body streams straight into
        // the file instead of being buffered in memory first.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(res, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // File.Create truncates any existing file at the destination before the copy.
        await using var fs = File.Create(destinationPath);
        await res.Content.CopyToAsync(fs, ct);
    }

    public async Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, string? ifMatch, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(sourcePath);
        using var req = await AuthorizeAsync(HttpMethod.Put, ItemUrl(blobName) + ":/content", ct);
        // With an ETag this PUT only succeeds if the cloud item is unchanged, and a null ifMatch
        // means an unconditional overwrite.
        if (ifMatch is not null)
            req.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        req.Content = new StreamContent(fs);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var res = await http.SendAsync(req, ct);
        // A 412 counts as a sync conflict only when a precondition was sent, and any other failure
        // status falls through to EnsureSuccessAsync.
        if (ifMatch is not null && res.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
            throw new SyncConflictException();
        await EnsureSuccessAsync(res, ct);
        // The PUT response holds the stored item's metadata, so the caller gets the new ETag for
        // its next conditional upload.
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return Parse(doc.RootElement);
    }

    public async Task<IReadOnlyList<CloudBlob>> ListAsync(string namePrefix, CancellationToken ct = default)
    {
        var blobs = new List<CloudBlob>();
        // The prefix is matched client-side on names.
        // approot holds only this app's blobs, so the prefix filter is a convenience, not a necessity.
        string? url = $"{Graph}/me/drive/special/approot/children?$top=200&$select=name,size,eTag,cTag,lastModifiedDateTime";
        while (url is not null)
        {
            using var req = await AuthorizeAsync(HttpMethod.Get, url, ct);
            using var res = await http.SendAsync(req, ct);
            // A 404 on any page returns whatever was collected from earlier pages.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return blobs; // empty folder
            await EnsureSuccessAsync(res, ct);
            await using var stream = await res.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("value", out var value))
                foreach (var item in value.EnumerateArray())
                {
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // The comparison ignores case, so the prefix "sync" matches "Sync-a.db", and
                    // an empty prefix matches every named item.
                    if (name is not null && name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                        blobs.Add(new CloudBlob(name, Parse(item)));
                }
            // The next link is a complete URL that keeps the $top and $select options, and its
            // absence ends the loop.
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
        }
        return blobs;
    }

    public async Task DeleteAsync(string blobName, CancellationToken ct = default)
    {
        using var req = await AuthorizeAsync(HttpMethod.Delete, ItemUrl(blobName), ct);
        using var res = await http.SendAsync(req, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return; // already gone
        await EnsureSuccessAsync(res, ct);
    }

    /// <summary>
    /// EscapeDataString encodes the whole name as one segment, so a slash in "a/b.db" is sent as
    /// %2F.
    /// </summary>
    private static string ItemUrl(string blobName) =>
        $"{Graph}/me/drive/special/approot:/{Uri.EscapeDataString(blobName)}";

    private async Task<HttpRequestMessage> AuthorizeAsync(HttpMethod method, string url, CancellationToken ct)
    {
        // The token is fetched anew for each request, so a multi-page listing asks for it once per
        // page.
        var token = await identity.GetAccessTokenAsync(ct)
                    ?? throw new InvalidOperationException("Not signed in — can't reach OneDrive.");
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        // The response body is read into the message so the server's error details reach whoever
        // catches the exception.
        var body = await res.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException($"OneDrive request failed ({(int)res.StatusCode} {res.StatusCode}): {body}");
    }

    /// <summary>
    /// Missing fields default to empty tags and a size of 0, and a missing or unparsable timestamp
    /// becomes the current UTC time.
    /// </summary>
    private static CloudBlobInfo Parse(JsonElement item) => new(
        ETag: item.TryGetProperty("eTag", out var etag) ? etag.GetString() ?? "" : "",
        CTag: item.TryGetProperty("cTag", out var ctag) ? ctag.GetString() ?? "" : "",
        Size: item.TryGetProperty("size", out var size) ? size.GetInt64() : 0,
        LastModified: item.TryGetProperty("lastModifiedDateTime", out var lm) && lm.TryGetDateTimeOffset(out var ts)
            ? ts : DateTimeOffset.UtcNow);
}
