using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// The tough cases: merchants the rules cannot place, classified by what the
/// embedding model thinks they <i>mean</i> rather than by how they are spelled.
/// </summary>
/// <remarks>
/// <para>A merchant is first compared with merchants the household has already
/// categorised; only when none of those is close enough is it compared with the
/// category names themselves, which must clear a higher bar.</para>
/// <para>It must also abstain rather than guess. "Amazon", "BigBasket" and
/// "Swiggy" all embed near a dozen categories each and near none of them
/// decisively; assigning any of them would be noise with an air of precision.
/// Below the threshold, the honest answer is the Uncategorised bucket.</para>
/// </remarks>
public sealed class EmbeddingCategorizer : IAiCategorizer
{
    private ITextEmbedder _embedder;
    /// <summary>
    /// An earlier filed merchant is a closer kind of evidence than a bare category name, so it
    /// needs less similarity to be accepted.
    /// </summary>
    private const float ExemplarThreshold = 0.62f;
    /// <summary>
    /// Matching only by category name is weaker evidence, so it must clear this higher bar or the
    /// merchant stays unfiled.
    /// </summary>
    private const float CategoryNameThreshold = 0.70f;

    public EmbeddingCategorizer(ITextEmbedder embedder)
    {
        _embedder = embedder;
    }

    /// <summary>
    /// False when the model is unavailable, in which case the categorizer
    /// abstains about everything and the caller falls back to Uncategorised.
    /// </summary>
    public bool IsEnabled => _embedder.IsEnabled;

    public async Task<IReadOnlyDictionary<string, string>> CategorizeAsync(
        IReadOnlyList<string> merchantKeys,
        IReadOnlyList<string> categoryNames,
        IReadOnlyList<CategorizedMerchant> examples,
        CancellationToken ct = default)
    {
        var assignments = new Dictionary<string, string>(StringComparer.Ordinal);
        // With no model, no merchants or no categories there is nothing to match; an empty result
        // leaves every merchant unfiled.
        if (!_embedder.IsEnabled || merchantKeys.Count == 0 || categoryNames.Count == 0)
        {
            return assignments;
        }

        // Prototypes must be names the household actually has: a classification
        // can only ever land in an existing row.
        var allowed = new HashSet<string>(categoryNames, StringComparer.OrdinalIgnoreCase);
        // Examples whose category the household no longer has are dropped, matched ignoring case,
        // so an assignment can never name a missing row.
        var usableExamples = examples.Where(e =>
            !string.IsNullOrWhiteSpace(e.Merchant) && allowed.Contains(e.Category)).ToList();

        // Blank keys are skipped; they are never embedded and never appear in the result.
        var queries = merchantKeys.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
        if (queries.Count == 0)
        {
            return assignments;
        }

        // One batched call: queries, then prior examples, then category names.
        var inputs = new List<string>(queries.Count + usableExamples.Count + categoryNames.Count);
        inputs.AddRange(queries);
        inputs.AddRange(usableExamples.Select(e => e.Merchant));
        inputs.AddRange(categoryNames);

        // The three groups are sliced back out by position, so the order of the three AddRange
        // calls must match the Take and Skip below.
        var vectors = await _embedder.EmbedAsync(inputs, ct);
        // A count mismatch would misalign the slices and pin categories onto the wrong merchants,
        // so everything abstains instead.
        if (vectors.Count != inputs.Count)
        {
            return assignments;
        }

        var queryVectors = vectors.Take(queries.Count).ToList();
        var exampleVectors = vectors.Skip(queries.Count).Take(usableExamples.Count).ToList();
        var nameVectors = vectors.Skip(queries.Count + usableExamples.Count).ToList();

        for (var i = 0; i < queries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var query = queryVectors[i];

            // Prior examples are tried first; category names only as a fallback.
            var (category, score) = Best(query, exampleVectors, j => usableExamples[j].Category);

            // When there are no usable examples, Best returns a null label and the merchant falls
            // through to the name match.
            if (category is not null && score >= ExemplarThreshold)
            {
                // Merchant keys are compared with ordinal case; a repeated key is simply written
                // again with the same result.
                assignments[queries[i]] = category;
                continue;
            }

            var (byName, scoreByName) = Best(query, nameVectors, j => categoryNames[j]);
            if (byName is not null && scoreByName >= CategoryNameThreshold)
            {
                assignments[queries[i]] = byName;
            }
        }

        return assignments;
    }

    /// <summary>
    /// The nearest prototype and its similarity (a dot product — the vectors
    /// are unit-length, so this is cosine similarity). A dimension mismatch
    /// means corrupt data, and corrupt data must not categorise anything.
    /// </summary>
    private static (string? Label, float Score) Best(
        float[] query, IReadOnlyList<float[]> candidates, Func<int, string> labelOf)
    {
        // Starting at negative infinity means any real score wins; with no candidates the label
        // stays null.
        string? bestLabel = null;
        var bestScore = float.NegativeInfinity;

        for (var i = 0; i < candidates.Count; i++)
        {
            var score = Dot(query, candidates[i]);
            // Strict greater-than keeps the first candidate on ties, so with equal scores the
            // earlier example or name is chosen.
            if (score > bestScore)
            {
                bestLabel = labelOf(i);
                bestScore = score;
            }
        }

        return (bestLabel, bestScore);
    }

    private static float Dot(float[] a, float[] b)
    {
        if (a.Length != b.Length)
        {
            // Negative infinity can never beat the starting score or pass a threshold, so a
            // mismatched vector is effectively ignored.
            return float.NegativeInfinity;
        }

        var sum = 0f;
        for (var i = 0; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }

        return sum;
    }
}

/// <summary>A merchant and the category it was filed under — one prior example.</summary>
public readonly record struct CategorizedMerchant(string Merchant, string Category);
