/*
 * Describes one policy document: its size, extraction result, and where copies are stored.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

public sealed record PolicyDocumentInfo(
    Guid Id,
    string FileName,
    long SizeBytes,
    int PageCount,
    DocumentExtractionStatus Status,
    string? ExtractionSource,
    double? ExtractionConfidence,
    DateTimeOffset? CloudUploadedUtc,
    DocumentPlace Where,
    DateTimeOffset UploadedUtc)
{
    /// <summary>
    /// Both counts for each place, so a Both document is true for OnDevice and InCloud.
    /// </summary>
    public bool OnDevice => Where is DocumentPlace.Device or DocumentPlace.Both;
    public bool InCloud => Where is DocumentPlace.Cloud or DocumentPlace.Both;
}
