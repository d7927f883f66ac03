namespace TeldaRex.Contracts;

/// <summary>One web news hit. Age is the human-readable publish age
/// ("3 hours ago"); null when the source did not include it.</summary>
public sealed record WebResultDto(
    string Title,
    string Url,
    string Snippet,
    string? Age);
