namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Derives likely PDF passwords for the import wizard. The DOB's
/// format never matters here — only its day, month and year — but the generator
/// emits every common format so the documents detected in the field all match.
/// </summary>
public interface IPasswordCandidateGenerator
{
    /// <summary>Ordered, de-duplicated candidates: most likely documents first.</summary>
    IReadOnlyList<PasswordCandidate> Generate(PasswordInput input);
}
