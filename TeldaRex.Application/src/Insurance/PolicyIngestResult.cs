namespace TeldaRex.Application.Insurance;

/// <summary>Outcome of ingesting/re-extracting a policy's source material.</summary>
public sealed record PolicyIngestResult(
    PolicyIngestStatus Status,
    Guid? DocumentId,
    Guid? PolicyId,
    InsurancePolicyDraft? Draft,
    string? Message);
