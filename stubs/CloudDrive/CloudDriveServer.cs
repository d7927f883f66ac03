// Stand-in for the OneDrive app folder (Graph /me/drive/special/approot): builds the app and maps the
// requests that TeldaRex.Infrastructure's OneDriveSyncStore sends (item info by name, content download and upload with an
// optional If-Match, the children listing paged through @odata.nextLink, delete), each on the files
// of the caller's own folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace TeldaRex.CloudDrive;

public static class CloudDriveServer
{
    /// <summary>The host's CloudDrive:Address, used when --urls is not given.</summary>
    public const string LocalAddress = "http://127.0.0.1:8766";

    private const string AppRoot = "/v1.0/me/drive/special/approot";
    private const string Content = ":/content";

    /// <summary>--urls binds the address; --data (or configuration "data") names the folder that holds
    /// every account's blobs, default cloud-drive-data in the working directory.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(LocalAddress);
        var root = Path.GetFullPath(builder.Configuration["data"] ?? "cloud-drive-data");
        var app = builder.Build();

        // One folder per bearer token, as each account has its own drive; the token is not checked.
        DriveFolder Drive(HttpRequest req)
        {
            var token = req.Headers.Authorization.ToString();
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token[7..];
            return new DriveFolder(Path.Combine(root, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16]));
        }

        // $top items a page, from the $skiptoken'th by name; nextLink while more are left.
        app.MapGet(AppRoot + "/children", (HttpRequest req) =>
        {
            var top = int.TryParse(req.Query["$top"], out var t) && t > 0 ? t : 200;
            var skip = int.TryParse(req.Query["$skiptoken"], out var s) ? s : 0;
            var items = Drive(req).List();
            var next = skip + top < items.Count
                ? $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}?$top={top}&$skiptoken={skip + top}"
                : null;
            return Results.Json(new Page([.. items.Skip(skip).Take(top)], next));
        });

        // approot:/{name} is the item, approot:/{name}:/content its bytes.
        app.MapGet(AppRoot + ":/{**item}", (HttpRequest req, string item) =>
        {
            var drive = Drive(req);
            if (!item.EndsWith(Content)) return drive.Info(item) is { } info ? Results.Json(info) : NotFound(item);
            var name = item[..^Content.Length];
            return drive.Open(name) is { } stream ? Results.Stream(stream, "application/octet-stream") : NotFound(name);
        });

        app.MapPut(AppRoot + ":/{**item}", async (HttpRequest req, string item) =>
        {
            if (!item.EndsWith(Content)) return Error(400, "invalidRequest", "Upload to " + item + ":/content.");
            var name = item[..^Content.Length];
            var drive = Drive(req);
            var temp = drive.NewTemp();
            await using (var file = File.Create(temp)) await req.Body.CopyToAsync(file);
            var ifMatch = req.Headers.IfMatch.ToString();
            return drive.Replace(name, temp, ifMatch.Length > 0 ? ifMatch : null) is { } info
                ? Results.Json(info)
                : Error(412, "resourceModified", "The item's eTag does not match If-Match.");
        });

        app.MapDelete(AppRoot + ":/{**item}", (HttpRequest req, string item) =>
            Drive(req).Delete(item) ? Results.NoContent() : NotFound(item));
        return app;
    }

    private static IResult NotFound(string name) => Error(404, "itemNotFound", "No item named " + name + ".");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private sealed record Page(
        IReadOnlyList<DriveItem> Value,
        [property: JsonPropertyName("@odata.nextLink"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NextLink);
}
