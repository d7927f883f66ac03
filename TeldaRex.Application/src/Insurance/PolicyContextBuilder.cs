namespace TeldaRex.Application.Insurance;

/// <summary>One page-vector row read from the policy store.</summary>
public sealed record PageVector(Guid DocumentId, int PageNumber, float[] Vector);

/// <summary>
/// Budgeted, question-aware context assembly. Total question context is capped at a caller-supplied
/// character budget: page 1 is always tried first, and the rest are ranked by a weighted blend of
/// question-embedding similarity and keyword hits.
/// </summary>
public static class PolicyContextBuilder
{
    public const int ChunkWords = 120;
    public const int OverlapWords = 20;

    public static IReadOnlyList<DocumentPageText> SelectPages(
        IReadOnlyList<DocumentPageText> pages,
        IReadOnlyList<PageVector> vectors,
        float[]? queryVector,
        string? keywordQuery,
        int budgetChars)
    {
        if (pages.Count == 0) return pages;
        if (pages.Sum(p => p.Text.Length) <= budgetChars) return Ordered(pages); // whole thing fits

        var terms = Terms(keywordQuery);
        var scored = pages.Select(p => (Page: p, Score: Score(p, vectors, queryVector, terms))).ToList();

        var chosen = new List<DocumentPageText>();
        var used = 0;
        // Page 1 goes first in document order, so with several documents every first page gets a
        // chance before any ranked page; a page that doesn't fit is skipped, not truncated, and
        // smaller later pages may still fill the gap.
        foreach (var (page, _) in scored.Where(s => s.Page.PageNumber == 1) // declarations anchor
                     .Concat(scored.Where(s => s.Page.PageNumber != 1).OrderByDescending(s => s.Score)))
        {
            if (used + page.Text.Length > budgetChars) continue;
            chosen.Add(page);
            used += page.Text.Length;
        }
        // Only reached when no single page fits, including a zero or negative budget, which yields
        // an empty text rather than a negative slice.
        if (chosen.Count == 0)
        {
            // A single page bigger than the whole budget: still send its (truncated) text.
            var biggest = scored.OrderByDescending(s => s.Score).First().Page;
            chosen.Add(biggest with { Text = biggest.Text[..Math.Min(biggest.Text.Length, Math.Max(budgetChars, 0))] });
        }
        return Ordered(chosen);
    }

    /// <summary>Overlapping word-aligned chunks over the concatenated text of one policy.</summary>
    public static IReadOnlyList<(int Offset, int Length)> Chunk(string text,
        int chunkWords = ChunkWords, int overlapWords = OverlapWords)
    {
        var words = new List<(int Offset, int Length)>();
        for (var i = 0; i < text.Length; )
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            if (i > start) words.Add((start, i - start));
        }
        if (words.Count == 0) return [];
        var chunks = new List<(int, int)>();
        // Consecutive chunks start chunkWords minus overlapWords words apart, so 120 and 20 give
        // starts at words 0, 100, 200; at least 1 keeps the loop advancing when the overlap is as
        // big as the chunk.
        var step = Math.Max(1, chunkWords - overlapWords);
        for (var w = 0; w < words.Count; w += step)
        {
            var last = Math.Min(words.Count - 1, w + chunkWords - 1);
            chunks.Add((words[w].Offset, words[last].Offset + words[last].Length - words[w].Offset));
            // Stop once a chunk reaches the final word, so no trailing chunk is made that lies
            // wholly inside the previous one.
            if (last == words.Count - 1) break;
        }
        return chunks;
    }

    private static double Score(DocumentPageText page, IReadOnlyList<PageVector> vectors, float[]? query, string[] terms)
    {
        var semantic = 0.0;
        // A page with several matching vectors takes its best score; a page with none scores 0 on
        // this part.
        if (query is not null)
            foreach (var v in vectors)
                if (v.DocumentId == page.DocumentId && v.PageNumber == page.PageNumber)
                    semantic = Math.Max(semantic, Dot(v.Vector, query));
        var keyword = 0.0;
        if (terms.Length > 0)
        {
            var lower = page.Text.ToLowerInvariant();
            // Share of distinct terms found as plain substrings, from 0 to 1.
            keyword = terms.Count(lower.Contains) / (double)terms.Length;
        }
        // Embeddings dominate when a query vector is present; the keyword signal rescues rare-token
        // questions (policy numbers, named riders) the embedder may blur.
        return query is null ? keyword : 0.8 * semantic + 0.2 * keyword;
    }

    private static double Dot(float[] a, float[] b)
    {
        // Extra dimensions on the longer vector are ignored.
        var length = Math.Min(a.Length, b.Length); // normalized vectors: dot == cosine
        double sum = 0;
        for (var i = 0; i < length; i++) sum += a[i] * b[i];
        return sum;
    }

    private static string[] Terms(string? query) => string.IsNullOrWhiteSpace(query)
        ? []
        : query.ToLowerInvariant().Split([' ', ',', '.', '?', '!', ';', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 2).Distinct().ToArray();

    private static IReadOnlyList<DocumentPageText> Ordered(IEnumerable<DocumentPageText> pages)
        => pages.OrderBy(p => p.DocumentId).ThenBy(p => p.PageNumber).ToList();
}
