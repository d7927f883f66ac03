using TeldaRex.Application.Ingestion;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Upload → extract → review → save,
/// mirroring the payment-plan import's staged shape (<c>PaymentPlanDraft</c> →
/// rows) without that subsystem: the draft rides in
/// <c>PolicyDocument.RawExtractionJson</c>, committing deletes the raw file,
/// discarding deletes the row.
/// </summary>
public interface IPolicyDocumentService
{
    /// <summary>
    /// Gate + unlock each file → <see cref="IInsuranceDocumentDetector"/>
    /// (a non-policy file → <see cref="PolicyIngestStatus.Failed"/> with a
    /// helpful message; a statement → the existing quarantine) → persist a
    /// <see cref="PolicyDocument"/> with extraction pending. If
    /// <paramref name="attachToPolicyId"/> is non-null the document is tied
    /// to that policy from the start (link-presumed-duplicate / "attach
    /// document to this policy" flows); never auto-matches across members.
    /// </summary>
    Task<PolicyIngestResult> IngestAsync(
        Guid householdId,
        IngestFile file,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        Guid? attachToPolicyId = null,
        CancellationToken ct = default);

    /// <summary>
    /// The review screen's AI draft — null when AI is off/unavailable (no
    /// consent chain changes).
    /// </summary>
    Task<InsurancePolicyDraft?> GetDraftAsync(Guid householdId, Guid documentId, CancellationToken ct = default);

    /// <summary>
    /// Creates (or updates, when attached) the <see cref="Domain.Entities.InsurancePolicy"/>
    /// from the reviewed draft via <see cref="PolicyInput"/>, links the
    /// document, and (inside the same unit of work) purges the raw bytes.
    /// Returns the policy id.
    /// </summary>
    Task<Guid> CommitAsync(Guid householdId, Guid documentId, PolicyInput reviewed, CancellationToken ct = default);

    /// <summary>Opt-out / discard without a policy — same raw-purge as commit.</summary>
    Task DiscardAsync(Guid householdId, Guid documentId, CancellationToken ct = default);

    /// <summary>
    /// Lists the documents tied to one policy, whether they are still staged or already committed.
    /// </summary>
    Task<IReadOnlyList<PolicyDocumentInfo>> ListForPolicyAsync(Guid householdId, Guid policyId, CancellationToken ct = default);

    /// <summary>
    /// Writes a decrypted working copy of the document to temp storage and
    /// returns its path, for the platform's file-open intent — works
    /// equally whether the raw is staged or already destroyed. Null when
    /// the record or its bytes are gone.
    /// </summary>
    Task<string?> OpenAsync(Guid householdId, Guid documentId, CancellationToken ct = default);

    /// <summary>Manual cloud shadow — the shared per-item upload URL/wire shape (<c>PolicyDocument</c> root row plus its ciphertext blob). Returns whether the server will hold a retrievable copy afterwards.</summary>
    Task<bool> UploadAsync(Guid householdId, Guid documentId, CancellationToken ct = default);

    /// <summary>
    /// The page-selection ladder's readback of a STILL-STAGED
    /// document's own stored text layer (no re-extract, no model): the
    /// review screen shows this read-only, the AI call narrows
    /// it to its printed budget, and the "dump whole document to AI" escape
    /// hatch uses it as a single chunk. Null when the document
    /// isn't this household's or has no text layer (e.g. an AI-declined
    /// ingest).
    /// </summary>
    Task<IReadOnlyList<DocumentPageText>?> PagesAsync(Guid householdId, Guid documentId, CancellationToken ct = default);
}
