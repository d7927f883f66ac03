/*
 * Turns plain statement text into ExtractedStatement records by sending it to an IChatClient with
 * a system prompt and asking for a typed JSON reply shaped like the DTOs below. ExtractAsync
 * requests one AiStatementDto, and ExtractAccountsAsync requests an AiMultiAccountDto that wraps
 * several. Both pass each reply through Map, which stamps the detection result's institution and
 * statement kind and the configured source label onto every statement. IsEnabled is false exactly
 * when both methods would throw for lack of a client.
 */
using Microsoft.Extensions.AI;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Feeds the extracted statement *text* (not the file) to any OpenAI-compatible endpoint and asks for
/// the canonical shape as structured JSON. The caller supplies the <see cref="IChatClient"/>, so this
/// class has no SDK dependency. If no client is supplied, <see cref="IsEnabled"/> is false.
/// </summary>
public sealed class OpenAiCompatibleExtractor : IAiExtractor, IMultiAccountAiExtractor
{
    /// <summary>
    /// Set once in the constructor; IsEnabled and the guard at the top of each extract method test
    /// it for null.
    /// </summary>
    private readonly IChatClient? _chatClient;
    /// <summary>
    /// Copied into ExtractedStatement.Source on every statement Map builds; defaults to "AI".
    /// </summary>
    private readonly string _sourceLabel;

    public OpenAiCompatibleExtractor(IChatClient chatClient, string sourceLabel = "AI")
    {
        _chatClient = chatClient;
        _sourceLabel = sourceLabel;
    }

    public bool IsEnabled => _chatClient is not null;

    /// <summary>
    /// Extracts every account appearing in the document — for consolidated/combined statements that
    /// bundle several accounts.
    /// </summary>
    public async Task<IReadOnlyList<ExtractedStatement>> ExtractAccountsAsync(string rawText, DetectionResult detection, CancellationToken ct = default)
    {
        if (_chatClient is null) throw new InvalidOperationException("AI extraction is disabled (AiOptions.Mode = Off).");

        // Unlike ExtractAsync, this prompt carries no institution line, so institution and kind on
        // the results come only from detection in Map.
        List<ChatMessage> messages =
        [
            new(ChatRole.System,
                "You extract structured data from a document that may contain MULTIPLE Indian bank or credit-card accounts " +
                "(e.g. a consolidated statement). Return only the requested JSON with one entry per distinct account. " +
                "Use ISO dates (yyyy-MM-dd). For each transaction set debit for money out and credit for money in; leave the other null. " +
                "Do not invent rows or accounts."),
            new(ChatRole.User, $"Statement text:\n{rawText}")
        ];

        // The generic overload asks the model for JSON matching AiMultiAccountDto's schema, with
        // the Description attributes explaining each field, and deserializes the reply into
        // response.Result.
        var response = await _chatClient.GetResponseAsync<AiMultiAccountDto>(messages, cancellationToken: ct);
        // A reply with no Accounts array yields an empty list instead of an error.
        var dtos = response.Result.Accounts ?? [];
        // Every account is mapped with the same detection, so all results share one
        // InstitutionCode and AccountTypeHint even when the document mixes institutions.
        return [.. dtos.Select(dto => Map(dto, detection))];
    }

    /// <summary>Single-account extract (first/only account).</summary>
    public async Task<ExtractedStatement> ExtractAsync(string rawText, DetectionResult detection, CancellationToken ct = default)
    {
        if (_chatClient is null) throw new InvalidOperationException("AI extraction is disabled (AiOptions.Mode = Off).");

        // The user message names the detected institution, or "unknown" when none was found, plus
        // the statement kind, ahead of the raw text.
        List<ChatMessage> messages =
        [
            new(ChatRole.System,
                "You extract structured data from an Indian bank or credit-card statement. Return only the requested JSON. " +
                "Use ISO dates (yyyy-MM-dd). For each transaction, set debit for money out and credit for money in; leave the other null. " +
                "Do not invent rows."),
            new(ChatRole.User, $"Institution: {detection.InstitutionCode ?? "unknown"} ({detection.StatementKind}).\n\n" +
                               $"Statement text:\n{rawText}")
        ];

        var response = await _chatClient.GetResponseAsync<AiStatementDto>(messages, cancellationToken: ct);
        return Map(response.Result, detection);
    }

    /// <summary>
    /// Builds the canonical statement from one DTO. Names and balances pass through unchanged,
    /// dates go through ParseDate, and a missing transaction list becomes an empty one. Confidence
    /// is one flat 0.7 under the "*" key, not per field, and every result carries the same
    /// verify-before-commit warning.
    /// </summary>
    private ExtractedStatement Map(AiStatementDto dto, DetectionResult detection)
    {
        // A transaction whose date cannot be parsed keeps its row with DateOnly's default,
        // 0001-01-01, instead of being dropped; a null description becomes an empty string.
        return new ExtractedStatement
        {
            AccountName = dto.AccountName,
            AccountNumber = dto.AccountNumber,
            InstitutionCode = detection.InstitutionCode,
            Source = _sourceLabel,
            AccountTypeHint = detection.StatementKind.ToString(),
            PeriodStart = ParseDate(dto.PeriodStart),
            PeriodEnd = ParseDate(dto.PeriodEnd),
            OpeningBalance = dto.OpeningBalance,
            ClosingBalance = dto.ClosingBalance,
            Transactions = (dto.Transactions ?? []).Select(t => new ExtractedTransaction
            {
                Date = ParseDate(t.Date) ?? default,
                Description = t.Description ?? "",
                Debit = t.Debit,
                Credit = t.Credit,
                Balance = t.Balance
            }).ToList(),
            FieldConfidences = new Dictionary<string, double> { ["*"] = 0.7 },
            Warnings = ["Extracted by AI — verify amounts and dates before committing."]
        };
    }

    /// <summary>
    /// An ISO value such as "2024-03-31" yields that date, while null, empty or unreadable text
    /// gives null instead of throwing.
    /// </summary>
    private static DateOnly? ParseDate(string? s) => DateOnly.TryParse(s, out var d) ? d : null;
}

// Shape the model is asked to fill. Kept minimal and parsed tolerantly.
public sealed class AiMultiAccountDto
{
    /// <summary>
    /// Nullable so a reply that omits the array still deserializes; ExtractAccountsAsync treats
    /// null as no accounts.
    /// </summary>
    [System.ComponentModel.Description("One entry per distinct account found in the document")]
    public List<AiStatementDto>? Accounts { get; set; }
}

/// <summary>
/// Dates stay strings here and are parsed in Map, so a malformed date from the model becomes null
/// instead of failing deserialization.
/// </summary>
public sealed class AiStatementDto
{
    [System.ComponentModel.Description("Account holder name as printed")]
    public string? AccountName { get; set; }
    [System.ComponentModel.Description("Account or card number, masked as printed")]
    public string? AccountNumber { get; set; }
    [System.ComponentModel.Description("Statement period start, yyyy-MM-dd")]
    public string? PeriodStart { get; set; }
    [System.ComponentModel.Description("Statement period end, yyyy-MM-dd")]
    public string? PeriodEnd { get; set; }
    public decimal? OpeningBalance { get; set; }
    public decimal? ClosingBalance { get; set; }
    public List<AiTransactionDto>? Transactions { get; set; }
}

/// <summary>
/// Map copies Debit, Credit and Balance as given; nothing here requires that only one of Debit and
/// Credit be set.
/// </summary>
public sealed class AiTransactionDto
{
    [System.ComponentModel.Description("Transaction date, yyyy-MM-dd")]
    public string? Date { get; set; }
    public string? Description { get; set; }
    [System.ComponentModel.Description("Money out (null if this is a credit)")]
    public decimal? Debit { get; set; }
    [System.ComponentModel.Description("Money in (null if this is a debit)")]
    public decimal? Credit { get; set; }
    [System.ComponentModel.Description("Running balance after this transaction, if shown")]
    public decimal? Balance { get; set; }
}
