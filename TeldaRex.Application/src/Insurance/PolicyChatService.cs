using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Answers a question about one policy, streaming the reply as it is made. The pages of the documents in the policy
/// go in as context, the answer comes back grounded in them and citing the pages (<c>[p.N]</c>) it drew from, and
/// each exchange is kept under its own policy rather than in the general chat.
/// </summary>
public sealed partial class PolicyChatService(ITeldaRexDbContext db, IInsuranceAi ai, ITextEmbedder embedder) : IPolicyChatService
{
    public const int ContextTurns = 8;

    public bool IsAvailable => ai.IsEnabled;

    public string SourceLabel => ai.SourceLabel;

    public async Task<IReadOnlyList<PolicyChatMessageDto>> HistoryAsync(Guid householdId, Guid policyId,
        CancellationToken ct = default)
    {
        var messages = await db.PolicyChatMessages
            .Where(m => m.HouseholdId == householdId && m.PolicyId == policyId)
            .ToListAsync(ct);

        // Sorting happens after loading. Id breaks ties between messages saved with the same
        // timestamp.
        return messages
            .OrderBy(m => m.CreatedUtc)
            .ThenBy(m => m.Id)
            .Select(ToDto)
            .ToList();
    }

    /// <summary>The reply, its text arriving in bits as the model produces it.</summary>
    public async IAsyncEnumerable<string> AskAsync(Guid householdId, Guid policyId, string question,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, the checks and throws below run only when the caller
        // starts enumerating, not when AskAsync is called.
        if (!ai.IsEnabled)
            throw new InvalidOperationException("AI is off. Turn it on in Settings to ask about a policy.");

        question = question.Trim();
        // A blank question yields nothing and saves nothing.
        if (question.Length == 0)
            yield break;

        // A policy of another household fails the same way as a missing one.
        var owned = await db.InsurancePolicies.AnyAsync(
            p => p.Id == policyId && p.HouseholdId == householdId, ct);
        if (!owned)
            throw new InvalidOperationException("Policy not found.");

        // The policy's documents' pages, with whatever embeddings they were indexed with so the most relevant pages
        // fill the budget.
        var (pages, vectors) = await LoadDocumentsAsync(householdId, policyId, ct);
        if (pages.Count == 0)
            throw new InvalidOperationException("This policy has no document to read. Add its PDF under Documents first.");


        var history = await HistoryAsync(householdId, policyId, ct);
        // History is read before the new question is saved, so the question is not also sent as a
        // prior turn. The count is of single messages, not question-and-answer pairs.
        var prior = history.TakeLast(ContextTurns).Select(m => new ChatTurn(m.Role, m.Content)).ToList();

        db.PolicyChatMessages.Add(new PolicyChatMessage
        {
            HouseholdId = householdId,
            PolicyId = policyId,
            Role = ChatRole.User,
            Content = question
        });
        // The question is saved before the reply streams, so it stays even when the reply is later
        // dropped.
        await db.SaveChangesAsync(ct);

        var context = await SelectContextAsync(question, pages, vectors, ct);

        var reply = new StringBuilder();
        await foreach (var bit in ai.StreamAnswerAsync(question, prior, context, ct))
        {
            reply.Append(bit);
            yield return bit;
        }

        // A reply cut short — the client left, the stream failed — is not worth keeping as though it were the whole
        // answer, and it leaves the exchange dangling: the question saved above just stands with nothing after it,
        // which is what the user comes back to. Dropping it keeps the saved exchange honest.
        if (ct.IsCancellationRequested)
            yield break;

        var citations = ParseCitations(reply.ToString(), context);
        db.PolicyChatMessages.Add(new PolicyChatMessage
        {
            HouseholdId = householdId,
            PolicyId = policyId,
            Role = ChatRole.Assistant,
            Content = reply.ToString().Trim(),
            CitationsJson = citations.Count == 0 ? null : JsonSerializer.Serialize(citations),
            Source = ai.SourceLabel
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task ClearAsync(Guid householdId, Guid policyId, CancellationToken ct = default)
    {
        // The delete runs straight in the database, without loading or tracking the messages.
        await db.PolicyChatMessages.Where(m => m.HouseholdId == householdId && m.PolicyId == policyId)
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// The page numbers the model cited that the context actually held — a stray <c>[p.99]</c> has nowhere to go.
    /// Static so it can be tested without a database behind it.
    /// </summary>
    public static IReadOnlyList<PageCitation> ParseCitations(string answer, IReadOnlyList<DocumentPageText> context)
    {
        var cited = new List<PageCitation>();
        foreach (Match match in CitationPattern().Matches(answer))
        {
            // Digits too long for an int fail to parse and are skipped, not thrown.
            if (!int.TryParse(match.Groups[1].Value, out var page))
                continue;
            // Only the page number is matched, so when context holds pages from several documents
            // with the same number, the citation goes to the first of them in context order.
            var hit = context.FirstOrDefault(p => p.PageNumber == page);
            if (hit is null)
                continue;
            var cite = new PageCitation(hit.DocumentId, hit.PageNumber);
            // Repeated citations of a page are kept once, in order of first appearance.
            if (!cited.Contains(cite))
                cited.Add(cite);
        }
        return cited;
    }

    private async Task<(List<DocumentPageText> Pages, List<PageVector> Vectors)> LoadDocumentsAsync(
        Guid householdId, Guid policyId, CancellationToken ct)
    {
        var docIds = await db.PolicyDocuments
            .Where(d => d.HouseholdId == householdId && d.PolicyId == policyId
                && d.Status == DocumentExtractionStatus.Committed)
            .Select(d => d.Id)
            .ToListAsync(ct);
        // Only documents marked Committed are read. With none of them, both lists come back empty and
        // the caller reports that there is no document.
        if (docIds.Count == 0)
            return ([], []);

        var pages = await db.PolicyDocumentPages.Where(p => docIds.Contains(p.DocumentId))
            .OrderBy(p => p.DocumentId).ThenBy(p => p.PageNumber)
            .Select(p => new DocumentPageText(p.DocumentId, p.PageNumber, p.Text))
            .ToListAsync(ct);

        var vectors = await db.PolicyDocumentChunks.Where(c => docIds.Contains(c.DocumentId))
            .Select(c => new { c.DocumentId, c.PageNumber, c.Embedding })
            .ToListAsync(ct);
        var byPage = vectors.Select(c =>
        {
            // Each embedding is stored as raw bytes at four bytes per float, so a 6144-byte blob
            // becomes a 1536-float vector. The bytes are copied as they lie, in the machine's byte
            // order.
            var v = new float[c.Embedding.Length / 4];
            Buffer.BlockCopy(c.Embedding, 0, v, 0, c.Embedding.Length);
            return new PageVector(c.DocumentId, c.PageNumber, v);
        }).ToList();

        return (pages, byPage);
    }

    private async Task<IReadOnlyList<DocumentPageText>> SelectContextAsync(string question,
        List<DocumentPageText> pages, List<PageVector> vectors, CancellationToken ct)
    {
        float[]? queryVector = null;
        // With no stored vectors there is nothing to rank against, so the question is not
        // embedded.
        if (embedder.IsEnabled && vectors.Count > 0)
        {
            try
            {
                var embedded = await embedder.EmbedAsync([question], ct);
                // An empty result from the embedder leaves the vector null, and selection runs
                // unranked.
                queryVector = embedded.FirstOrDefault();
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Ranking is a nicety; without a question vector the pages are chosen without it rather than the
                // chat failing because the embedding model is momentarily unreachable.
            }
        }

        return PolicyContextBuilder.SelectPages(pages, vectors, queryVector, question, ai.ContextBudgetChars);
    }

    private static PolicyChatMessageDto ToDto(PolicyChatMessage m)
    {
        IReadOnlyList<PageCitation> citations = [];
        if (!string.IsNullOrEmpty(m.CitationsJson))
        {
            try
            {
                // A stored JSON null deserializes to null and becomes an empty list.
                citations = JsonSerializer.Deserialize<List<PageCitation>>(m.CitationsJson) ?? [];
            }
            catch (JsonException)
            {
                // A citation record that no longer parses is dropped rather than failing the whole history.
            }
        }
        return new PolicyChatMessageDto(m.Id, m.Role, m.Content, citations, m.Source, m.CreatedUtc);
    }

    /// <summary>
    /// Matches forms such as [p.3], [P 3] and [p3], capturing only the digits.
    /// </summary>
    [GeneratedRegex(@"\[p\.?\s*(\d+)\]", RegexOptions.IgnoreCase)]
    private static partial Regex CitationPattern();
}
