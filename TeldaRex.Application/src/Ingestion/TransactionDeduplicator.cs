using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldaRex.Application.Ingestion;

/// <summary>
/// The content key for a statement transaction. Overlapping statements dedupe on
/// (date, amount, description) content rather than a provider reference.
/// </summary>
public readonly record struct TransactionKey(
    DateOnly PostedDate, decimal Amount, string DescriptionHash, int OccurrenceIndex);

/// <summary>
/// Makes import idempotent. Re-uploading a statement must not duplicate transactions.
/// </summary>
public static partial class TransactionDeduplicator
{
    /// <summary>
    /// `\s` matches tabs and newlines as well as spaces.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>Normalizes a description for fingerprinting: trim, upper, collapse whitespace.</summary>
    public static string NormalizeDescription(string description)
        => Whitespace().Replace(description.Trim().ToUpperInvariant(), " ");

    /// <summary>A hex SHA-256 of the normalized description.</summary>
    public static string HashDescription(string description)
        => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeDescription(description))));

    /// <summary>
    /// Assigns each transaction a stable <see cref="TransactionKey"/>. Repeated identical
    /// (date, amount, description) rows receive an incrementing <c>OccurrenceIndex</c>, so a
    /// genuinely-duplicated transaction inside one statement is not collapsed into one.
    /// </summary>
    public static IReadOnlyList<(ExtractedTransaction Tx, TransactionKey Key)> AssignKeys(
        IEnumerable<ExtractedTransaction> transactions)
    {
        var seen = new Dictionary<(DateOnly, decimal, string), int>();
        var result = new List<(ExtractedTransaction, TransactionKey)>();
        foreach (var tx in transactions)
        {
            var hash = HashDescription(tx.Description);
            // SignedAmount is used, so a debit and a credit of equal size on the same day never
            // share a key.
            var key = (tx.Date, tx.SignedAmount, hash);
            // A missing key yields 0, so two identical rows get indexes 0 and 1.
            seen.TryGetValue(key, out var occurrence);
            seen[key] = occurrence + 1;
            result.Add((tx, new TransactionKey(tx.Date, tx.SignedAmount, hash, occurrence)));
        }
        return result;
    }

    /// <summary>Drops transactions whose key already exists in the store.</summary>
    public static IReadOnlyList<(ExtractedTransaction Tx, TransactionKey Key)> FilterNew(
        IEnumerable<ExtractedTransaction> transactions,
        IReadOnlySet<TransactionKey> existingKeys)
        => AssignKeys(transactions).Where(pair => !existingKeys.Contains(pair.Key)).ToList();
}
