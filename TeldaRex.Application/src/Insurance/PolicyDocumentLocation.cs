using System.IO;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Where stored policy/rider PDFs live, and the blob names they are mirrored under
/// with the <c>policy-</c> prefix.
/// </summary>
public sealed record PolicyDocumentLocation(string DirectoryPath)
{
    /// <summary>Blob-name prefix for policy documents.</summary>
    public const string CloudPrefix = "policy-";

    /// <summary>
    /// Files are named by their content hash, so identical uploads map to the same path.
    /// </summary>
    public string PathFor(string sha256) => Path.Combine(DirectoryPath, sha256 + ".pdf");

    public static string BlobNameFor(string sha256) => CloudPrefix + sha256 + ".pdf";
}
