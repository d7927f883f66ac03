using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>A document file plus the optional sender context email flows carry.</summary>
public sealed record IngestFile(string FileName, byte[] Content, string? SenderAddress = null)
{
    /// <summary>
    /// Lower-cased and including the leading dot, so ".CSV" and ".csv" compare equal; a name with
    /// no extension yields an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(FileName).ToLowerInvariant();
}

/// <summary>Routing decision for a document (deterministic; AI path assists in a later phase).</summary>
public sealed record DetectionResult(DocumentKind DocumentKind, string? InstitutionCode,
    BankProfile Bank, StatementKind StatementKind, double Confidence);
