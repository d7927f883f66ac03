namespace TeldaRex.Application.Documents;

/// <summary>
/// Local files and cloud blob names share the same content-addressed name, sha plus normalized
/// extension. For example, sha "ab12" with "PDF" gives "ab12.pdf" locally and "doc-ab12.pdf" in the
/// cloud. Identical content with the same extension therefore maps to one file.
/// </summary>
public sealed record DocumentLocation(string DirectoryPath)
{
    /// <summary>
    /// Prefix for cloud blob names.
    /// </summary>
    public const string CloudPrefix = "doc-";

    /// <summary>
    /// Local path for an owner-less blob: the directory joined with
    /// sha + normalized extension.
    /// </summary>
    public string PathFor(string sha256, string extension) =>
        Path.Combine(DirectoryPath, sha256 + Normalize(extension));


    /// <summary>
    /// Container blob name for an owner-less blob.
    /// </summary>
    public static string BlobNameFor(string sha256, string extension) =>
        CloudPrefix + sha256 + Normalize(extension);


    // Lowercases the extension and ensures a leading dot, so ".pdf" and "pdf"
    // are treated equally; blank extensions become ".bin".
    public static string Normalize(string extension) => string.IsNullOrWhiteSpace(extension)
        ? ".bin"
        : (extension.StartsWith('.') ? extension : "." + extension).ToLowerInvariant();
}
