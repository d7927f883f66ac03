using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Upload → read → review → save for one policy PDF. The unlocked copy is kept on the device under its
/// content hash (<see cref="PolicyDocumentLocation"/>), its text is stored page by page with embedded chunks for
/// the policy chat, and nothing becomes a policy until the reviewed form is committed.
/// </summary>
public sealed class PolicyDocumentService(
    ITeldaRexDbContext db,
    IPdfUnlockService unlocker,
    IPdfTextExtractor textExtractor,
    IInsuranceDocumentDetector detector,
    IInsuranceAi ai,
    IInsurancePolicyService policies,
    PolicyDocumentLocation location,
    ICloudSyncStore cloud,
    TimeProvider clock,
    // Optional: without an embedder the pages are still stored, just with no chunk vectors to rank them by.
    ITextEmbedder? embedder = null) : IPolicyDocumentService
{
    public async Task<PolicyIngestResult> IngestAsync(Guid householdId, IngestFile file, string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null, Guid? attachToPolicyId = null, CancellationToken ct = default)
    {
        // The hash covers the uploaded bytes as given, so only a byte-identical re-upload is a duplicate.
        var sha = Convert.ToHexStringLower(SHA256.HashData(file.Content));
        var existing = await db.PolicyDocuments
            .Where(d => d.HouseholdId == householdId && d.FileSha256 == sha).ToListAsync(ct);
        if (existing.FirstOrDefault(d => d.Status == DocumentExtractionStatus.Committed && d.PolicyId != null) is { } kept)
            return new PolicyIngestResult(PolicyIngestStatus.AlreadyExists, kept.Id, kept.PolicyId, null,
                "This document is already saved with one of your policies.");
        // A copy staged earlier and never committed (or left without its policy) is stranded; it is cleared so the
        // file can be read afresh.
        foreach (var stale in existing) await DeleteRowsAsync(stale, ct);
        if (existing.Count > 0) await db.SaveChangesAsync(ct);

        // Candidates go in this order: the typed password, then the saved ones. Empty strings are never tried.
        var candidates = new List<PasswordCandidate>();
        if (!string.IsNullOrEmpty(explicitPassword))
            candidates.Add(new PasswordCandidate(explicitPassword, "user-entered"));
        if (knownPasswords is not null)
            candidates.AddRange(knownPasswords.Where(p => !string.IsNullOrEmpty(p))
                .Select(p => new PasswordCandidate(p, "saved-account-password")));

        var unlock = unlocker.Unlock(file.Content, candidates);
        // No row is written before the file opens, so asking for a password and retrying leaves nothing behind.
        if (unlock.Outcome == UnlockOutcome.NeedsPassword)
            return new PolicyIngestResult(PolicyIngestStatus.NeedsPassword, null, null, null,
                string.IsNullOrEmpty(explicitPassword)
                    ? "This PDF is password-protected. Enter its password to continue."
                    : "That password didn't open the PDF. Try again.");
        if (!unlock.Succeeded)
            return new PolicyIngestResult(PolicyIngestStatus.Failed, null, null, null,
                "Could not read the PDF — it may be corrupt.");

        PdfTextModel text;
        try { text = textExtractor.Extract(unlock.Content, unlock.Password); }
        catch (Exception ex)
        {
            return new PolicyIngestResult(PolicyIngestStatus.Failed, null, null, null,
                $"Failed to read PDF text: {ex.Message}");
        }
        if (!detector.LooksLikePolicy(text.FullText))
            return new PolicyIngestResult(PolicyIngestStatus.Failed, null, null, null,
                "This doesn't look like an insurance policy: no policy schedule, cover or premium wording was found. " +
                "A bank or card statement belongs in Import; a scanned policy has no text to read.");

        var doc = new PolicyDocument
        {
            HouseholdId = householdId,
            PolicyId = attachToPolicyId,
            FileName = Path.GetFileName(file.FileName),
            FileSha256 = sha,
            SizeBytes = file.Content.LongLength,
            PageCount = text.Lines.Count == 0 ? 0 : text.Lines.Max(l => l.PageNumber),
            Status = DocumentExtractionStatus.InReview,
            UnlockPattern = unlock.Pattern,
        };
        var pages = text.Lines.GroupBy(l => l.PageNumber).OrderBy(g => g.Key)
            .Select(g => new DocumentPageText(doc.Id, g.Key, string.Join('\n', g.Select(l => l.Text)))).ToList();

        InsurancePolicyDraft draft;
        if (!ai.IsEnabled)
            draft = InsurancePolicyDraft.Manual("AI is off, so nothing was read automatically. Fill in the details from the document.");
        else
        {
            try
            {
                draft = await ai.ExtractAsync(
                    PolicyContextBuilder.SelectPages(pages, [], null, null, ai.ContextBudgetChars), ct);
                // Only a model's draft is kept on the row; GetDraftAsync reads it back, and a manual one has nothing to keep.
                doc.RawExtractionJson = JsonSerializer.Serialize(draft);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                draft = InsurancePolicyDraft.Manual(
                    $"The AI couldn't read this document ({ex.Message}). Fill in the details from the document.");
            }
        }
        doc.ExtractionSource = draft.Source;
        doc.ExtractionConfidence = draft.OverallConfidence;

        // The unlocked copy is the one kept, so opening it later never asks for the password again.
        Directory.CreateDirectory(location.DirectoryPath);
        var path = location.PathFor(sha);
        if (!File.Exists(path)) await File.WriteAllBytesAsync(path, unlock.Content, ct);

        // Rows are added only after the last slow step, so a cancelled read leaves nothing tracked behind.
        await AddChunksAsync(householdId, pages, ct);
        db.PolicyDocuments.Add(doc);
        db.PolicyDocumentPages.AddRange(pages.Select(p => new PolicyDocumentPage
            { HouseholdId = householdId, DocumentId = doc.Id, PageNumber = p.PageNumber, Text = p.Text }));
        await db.SaveChangesAsync(ct);
        return new PolicyIngestResult(PolicyIngestStatus.Staged, doc.Id, attachToPolicyId, draft,
            $"Read {pages.Count} pages via {draft.Source}.");
    }

    public async Task<InsurancePolicyDraft?> GetDraftAsync(Guid householdId, Guid documentId, CancellationToken ct = default)
        => await FindAsync(householdId, documentId, ct) is { RawExtractionJson: { } json }
            ? JsonSerializer.Deserialize<InsurancePolicyDraft>(json)
            : null;

    public async Task<Guid> CommitAsync(Guid householdId, Guid documentId, PolicyInput reviewed, CancellationToken ct = default)
    {
        var doc = await FindAsync(householdId, documentId, ct)
                  ?? throw new InvalidOperationException("Policy document not found.");
        // A document attached to a policy updates that policy; otherwise the reviewed form makes a new one.
        if (doc.PolicyId is { } attached) await policies.UpdateAsync(householdId, attached, reviewed, ct);
        var policyId = doc.PolicyId ?? await policies.AddAsync(householdId, reviewed, ct);

        doc.PolicyId = policyId;
        doc.Status = DocumentExtractionStatus.Committed;
        await db.SaveChangesAsync(ct);
        // A kept document is copied to the cloud when it can be; a failure leaves it for UploadAsync.
        await TryUploadAsync(doc, ct);
        return policyId;
    }

    public async Task DiscardAsync(Guid householdId, Guid documentId, CancellationToken ct = default)
    {
        var doc = await FindAsync(householdId, documentId, ct);
        if (doc is null) return;
        await DeleteRowsAsync(doc, ct);
        await db.SaveChangesAsync(ct);

        // The file is shared by hash, so it goes only when no other document or attachment still uses those bytes.
        var stillUsed = await db.PolicyDocuments.AnyAsync(d => d.FileSha256 == doc.FileSha256, ct)
            || await db.Attachments.AnyAsync(a => a.FileSha256 == doc.FileSha256, ct);
        if (!stillUsed)
        {
            try { File.Delete(location.PathFor(doc.FileSha256)); }
            catch { /* file may already be gone; the rows are removed either way */ }
        }
    }

    public async Task<IReadOnlyList<PolicyDocumentInfo>> ListForPolicyAsync(Guid householdId, Guid policyId,
        CancellationToken ct = default)
        => (await db.PolicyDocuments.Where(d => d.HouseholdId == householdId && d.PolicyId == policyId).ToListAsync(ct))
            .OrderByDescending(d => d.CreatedUtc).Select(d => Describe(d, location)).ToList();

    public async Task<string?> OpenAsync(Guid householdId, Guid documentId, CancellationToken ct = default)
    {
        var doc = await FindAsync(householdId, documentId, ct);
        if (doc is null) return null;
        var path = location.PathFor(doc.FileSha256);
        if (File.Exists(path)) return path;
        // Another device's upload: restored from the cloud copy when one was recorded and the cloud is reachable.
        if (doc.CloudBlobName is null || !await cloud.IsAvailableAsync(ct)) return null;
        Directory.CreateDirectory(location.DirectoryPath);
        await cloud.DownloadAsync(doc.CloudBlobName, path, ct);
        return path;
    }

    public async Task<bool> UploadAsync(Guid householdId, Guid documentId, CancellationToken ct = default)
    {
        var doc = await FindAsync(householdId, documentId, ct);
        if (doc is null) return false;
        await TryUploadAsync(doc, ct);
        return doc.CloudBlobName is not null;
    }

    public async Task<IReadOnlyList<DocumentPageText>?> PagesAsync(Guid householdId, Guid documentId,
        CancellationToken ct = default)
    {
        var pages = await db.PolicyDocumentPages
            .Where(p => p.HouseholdId == householdId && p.DocumentId == documentId)
            .OrderBy(p => p.PageNumber)
            .Select(p => new DocumentPageText(p.DocumentId, p.PageNumber, p.Text))
            .ToListAsync(ct);
        return pages.Count == 0 ? null : pages;
    }

    /// <summary>
    /// The drawer's view of one stored document: where its bytes are is read from the device and the cloud record.
    /// </summary>
    internal static PolicyDocumentInfo Describe(PolicyDocument d, PolicyDocumentLocation location)
    {
        var where = (File.Exists(location.PathFor(d.FileSha256)), d.CloudBlobName is not null) switch
        {
            (true, true) => DocumentPlace.Both,
            (true, false) => DocumentPlace.Device,
            (false, true) => DocumentPlace.Cloud,
            _ => DocumentPlace.Missing,
        };
        return new PolicyDocumentInfo(d.Id, d.FileName, d.SizeBytes, d.PageCount, d.Status, d.ExtractionSource,
            d.ExtractionConfidence, d.CloudUploadedUtc, where, d.CreatedUtc);
    }

    /// <summary>
    /// Chunks each page and stores one vector per chunk, as raw floats in the machine's byte order — the layout
    /// <see cref="PolicyChatService"/> reads back. Best effort: ranking is a nicety, so a failing embedder leaves
    /// the pages unchunked rather than failing the upload.
    /// </summary>
    private async Task AddChunksAsync(Guid householdId, IReadOnlyList<DocumentPageText> pages, CancellationToken ct)
    {
        if (embedder is not { IsEnabled: true }) return;
        var chunks = pages.SelectMany(p => PolicyContextBuilder.Chunk(p.Text)
            .Select((c, i) => (Page: p, Index: i, c.Offset, c.Length))).ToList();
        if (chunks.Count == 0) return;
        IReadOnlyList<float[]> vectors;
        try { vectors = await embedder.EmbedAsync(chunks.Select(c => c.Page.Text.Substring(c.Offset, c.Length)).ToList(), ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { return; }

        foreach (var (chunk, vector) in chunks.Zip(vectors))
        {
            var bytes = new byte[vector.Length * sizeof(float)];
            Buffer.BlockCopy(vector, 0, bytes, 0, bytes.Length);
            db.PolicyDocumentChunks.Add(new PolicyDocumentChunk
            {
                HouseholdId = householdId,
                DocumentId = chunk.Page.DocumentId,
                PageNumber = chunk.Page.PageNumber,
                ChunkIndex = chunk.Index,
                Start = chunk.Offset,
                Length = chunk.Length,
                Embedding = bytes,
            });
        }
    }

    /// <summary>Best-effort cloud copy, as for attachments: offline or signed out just leaves it local for later.</summary>
    private async Task TryUploadAsync(PolicyDocument doc, CancellationToken ct)
    {
        try
        {
            if (!await cloud.IsAvailableAsync(ct)) return;
            var path = location.PathFor(doc.FileSha256);
            if (!File.Exists(path)) return;
            var blob = PolicyDocumentLocation.BlobNameFor(doc.FileSha256);
            await cloud.UploadAsync(blob, path, ct);
            // Set only after the upload returns, so a failed upload never marks the row as synced.
            doc.CloudBlobName = blob;
            doc.CloudUploadedUtc = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    /// <summary>The document with its pages and chunks; the caller saves.</summary>
    private async Task DeleteRowsAsync(PolicyDocument doc, CancellationToken ct)
    {
        db.PolicyDocumentChunks.RemoveRange(await db.PolicyDocumentChunks.Where(c => c.DocumentId == doc.Id).ToListAsync(ct));
        db.PolicyDocumentPages.RemoveRange(await db.PolicyDocumentPages.Where(p => p.DocumentId == doc.Id).ToListAsync(ct));
        db.PolicyDocuments.Remove(doc);
    }

    /// <summary>Scoped to the household, so another household's id reads as not found.</summary>
    private Task<PolicyDocument?> FindAsync(Guid householdId, Guid id, CancellationToken ct)
        => db.PolicyDocuments.FirstOrDefaultAsync(d => d.HouseholdId == householdId && d.Id == id, ct);
}
