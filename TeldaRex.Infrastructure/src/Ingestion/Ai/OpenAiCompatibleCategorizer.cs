/*
 * Asks a chat model to give each merchant key one category from the supplied names, and returns
 * the result as a merchant-to-category map. Merchants are sent in batches of 40. Each request
 * carries a system message explaining the bank channel codes and a user message listing the
 * allowed categories, up to 30 past household examples and the batch. The structured reply is read
 * into AiCategoryBatchDto and filtered, so that only merchants from that batch and categories from
 * the allowed list are kept. With no client, no merchants or no categories, it returns an empty
 * map without making a request.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using TeldaRex.Application.Categorization;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// <see cref="IAiCategorizer"/> over an OpenAI-compatible endpoint: a local LLM server the
/// user runs, or a hosted one. Knows nothing of either, which is the point.
/// </summary>
public sealed class OpenAiCompatibleCategorizer : IAiCategorizer
{
    private readonly IChatClient? _chatClient;
    /// <summary>
    /// Example: 95 keys make three requests of 40, 40 and 15, as offset goes 0, 40, 80 and stops at
    /// 120.
    /// </summary>
    private const int BatchSize = 40;
    /// <summary>
    /// The same first 30 examples are sent with every batch.
    /// </summary>
    private const int FewShotExamples = 30;

    public OpenAiCompatibleCategorizer(IChatClient? chatClient)
    {
        _chatClient = chatClient;
    }

    public bool IsEnabled => _chatClient is not null;

    public async Task<IReadOnlyDictionary<string, string>> CategorizeAsync(
        IReadOnlyList<string> merchantKeys,
        IReadOnlyList<string> categoryNames,
        IReadOnlyList<CategorizedMerchant> examples,
        CancellationToken ct = default)
    {
        // Ordinal keys, so merchant strings differing only in case are separate entries.
        var assignments = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_chatClient is null || merchantKeys.Count == 0 || categoryNames.Count == 0)
            return assignments;

        // Categories match ignoring case, but the stored value keeps the model's spelling, not the
        // allowed list's.
        var allowed = categoryNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var offset = 0;
        while (offset < merchantKeys.Count)
        {
            ct.ThrowIfCancellationRequested();
            var batch = merchantKeys.Skip(offset).Take(BatchSize).ToList();
            // Checked against this batch only, so a merchant from another batch that the model
            // echoes back is dropped.
            var asked = batch.ToHashSet(StringComparer.Ordinal);

            var messages = new List<ChatMessage>
            {
                new(ChatRole.System,
                    "You categorise merchants from Indian bank statement narrations. The strings " +
                    "you are given have already had reference numbers, dates and timestamps " +
                    "stripped, so they are terse and may use bank channel codes: BIL is a bill " +
                    "payment or third-party transfer, EBA is a trade on ICICI Direct, VIN and IPS " +
                    "are debit-card purchases, ATM CASH WDL is a cash withdrawal, NEFT and IMPS " +
                    "are interbank transfers, TOP is a mobile recharge. Assign each merchant " +
                    "exactly one category from the allowed list, copying the category name " +
                    "verbatim. If you cannot tell what a merchant is, OMIT it from your answer — a " +
                    "missing entry is handled, a wrong one has to be undone by hand. Do not invent " +
                    "categories and do not echo merchants you were not given."),
                new(ChatRole.User,
                    "Allowed categories:\n" + string.Join('\n', categoryNames) + "\n\n" +
                    (examples.Count > 0
                        ? "How this household has already categorised merchants:\n" +
                          string.Join('\n', examples.Take(FewShotExamples)
                              .Select(e => $"{e.Merchant} -> {e.Category}")) + "\n\n"
                        : "") +
                    "Merchants:\n" + string.Join('\n', batch)),
            };

            // The typed call asks for JSON shaped like AiCategoryBatchDto, and Result holds the
            // parsed object; a null Assignments list counts as empty.
            var response = await _chatClient.GetResponseAsync<AiCategoryBatchDto>(messages, cancellationToken: ct);
            foreach (var a in response.Result.Assignments ?? [])
            {
                if (string.IsNullOrWhiteSpace(a.Merchant) || string.IsNullOrWhiteSpace(a.Category)) continue;
                if (!asked.Contains(a.Merchant)) continue;            // only what was asked
                if (!allowed.Contains(a.Category)) continue;          // no invented categories
                // TryAdd keeps the first category when the model repeats a merchant or the same
                // key appears in two batches.
                assignments.TryAdd(a.Merchant, a.Category);
            }

            offset += BatchSize;
        }

        return assignments;
    }
}

public sealed class AiCategoryBatchDto
{
    /// <summary>
    /// These Description texts go into the schema the model is shown, so they act as part of the
    /// prompt.
    /// </summary>
    [Description("One entry per merchant you are confident about; omit merchants you cannot classify")]
    public List<AiCategoryAssignmentDto>? Assignments { get; set; }
}

public sealed class AiCategoryAssignmentDto
{
    [Description("The merchant string exactly as it was given to you")]
    public string? Merchant { get; set; }

    [Description("One category name, copied verbatim from the allowed list")]
    public string? Category { get; set; }
}
