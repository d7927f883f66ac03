using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// Derives a stable merchant-identity key from a transaction Description. The key is recomputed
/// from the stored Description, so no extra storage is needed.
/// </summary>
/// <remarks>
/// Runs of two or more digits (reference numbers, session IDs) are removed first, then the
/// remaining text is split on non-alphanumeric characters; only tokens containing a letter are
/// kept. The first at most 6 such tokens are joined with single spaces, uppercased, and capped at
/// 64 characters. Two rows produce the same key only when these tokens are identical.
/// </remarks>
public static partial class MerchantKey
{
    private const int MaxTokens = 6;
    private const int MaxLength = 64;

    /// <summary>
    /// This runs on the uppercased text before tokenizing. "REF 123456 SWIGGY" becomes "REF
    /// SWIGGY", while a single digit such as the 7 in "7ELEVEN" survives as part of its token.
    /// </summary>
    [GeneratedRegex(@"\d{2,}")]
    private static partial Regex DigitRun();

    /// <summary>
    /// This only recognizes uppercase letters, so it depends on the ToUpperInvariant call running
    /// first. Otherwise lowercase letters would be treated as separators.
    /// </summary>
    [GeneratedRegex(@"[^A-Z0-9]+")]
    private static partial Regex Separator();

    /// <summary>
    /// Builds the merchant-identity key from a transaction Description.
    /// </summary>
    /// <param name="description">The raw statement description (may be null/empty/whitespace).</param>
    /// <returns>The derived key, or <c>""</c> when the Description is null or whitespace.</returns>
    public static string From(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return "";
        }

        var upper = description.ToUpperInvariant();

        // 1. Drop reference digit-runs BEFORE tokenizing.
        var digitsRemoved = DigitRun().Replace(upper, " ");

        // 2. Keep the first at most 6 tokens that contain a letter, in their original order.
        var tokens = Separator().Split(digitsRemoved)
            .Where(t => t.Any(char.IsLetter))
            .Take(MaxTokens);
        var key = string.Join(' ', tokens);

        // 3. Length cap.
        if (key.Length > MaxLength)
        {
            // The cut can land mid-word, so a key may end in a partial token. The trim drops a
            // trailing space left by the cut.
            key = key[..MaxLength].TrimEnd();
        }

        // 4. Fallback ONLY when tokenizing yielded nothing; otherwise always the token-derived key.
        return key.Length > 0
            ? key
            : TransactionDeduplicator.NormalizeDescription(description);
    }
}
