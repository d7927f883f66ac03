/*
 * Serves two insurance tasks over one IChatClient. ExtractAsync sends all policy pages in a single
 * prompt, asks for a typed reply shaped like AiInsurancePolicyDto, and hands it to
 * InsuranceDraftMapper together with the source label. StreamAnswerAsync builds a chat from the
 * pages, the recent history and the new question, then yields the answer text as it streams. Both
 * lay the pages out through RenderPages, whose headers supply the numbers for the chat prompt's
 * [p.N] citations. Both methods throw when no client is held, which IsEnabled reports.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.AI;
using TeldaRex.Application.Insurance;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Insurance extraction and page Q&A over the same OpenAI-compatible <see cref="IChatClient"/> the bank
/// statement extractor uses. The caller supplies the client, so this class has no SDK dependency.
/// </summary>
public sealed class OpenAiCompatibleInsuranceAi : IInsuranceAi
{
    /// <summary>
    /// Tested for null by IsEnabled and by both methods before any model call.
    /// </summary>
    private readonly IChatClient? _chatClient;
    private readonly string _sourceLabel;
    /// <summary>
    /// Only stored and exposed through ContextBudgetChars; neither method nor RenderPages shortens
    /// the pages to fit it.
    /// </summary>
    private readonly int _contextBudgetChars;

    public OpenAiCompatibleInsuranceAi(IChatClient chatClient, string sourceLabel, int contextBudgetChars)
    {
        _chatClient = chatClient;
        _sourceLabel = sourceLabel;
        _contextBudgetChars = contextBudgetChars;
    }

    public bool IsEnabled => _chatClient is not null;
    public string SourceLabel => _sourceLabel;
    public int ContextBudgetChars => _contextBudgetChars;

    public async Task<InsurancePolicyDraft> ExtractAsync(IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default)
    {
        if (_chatClient is null) throw new InvalidOperationException("AI is off.");

        // The whole document goes in one user message. The extraction rules, the allowed category
        // and frequency names and the request for per-field confidences all live in
        // ExtractionSystemPrompt.
        List<ChatMessage> messages =
        [
            new(ChatRole.System, ExtractionSystemPrompt),
            new(ChatRole.User, "Policy document:\n\n" + RenderPages(pages))
        ];

        // The generic overload asks for JSON matching AiInsurancePolicyDto, with each Description
        // attribute describing its field, and deserializes the reply before mapping.
        var response = await _chatClient.GetResponseAsync<AiInsurancePolicyDto>(messages, cancellationToken: ct);
        return InsuranceDraftMapper.FromDto(response.Result, _sourceLabel);
    }

    /// <summary>
    /// The context pages are resent with every question; there is no retrieval.
    /// </summary>
    public async IAsyncEnumerable<string> StreamAnswerAsync(
        string question,
        IReadOnlyList<ChatTurn> history,
        IReadOnlyList<DocumentPageText> context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, the exception surfaces on the first MoveNextAsync,
        // not when the method is called.
        if (_chatClient is null) throw new InvalidOperationException("AI is off.");

        // The pages go in as a user turn followed by a fixed assistant acknowledgement, so roles
        // alternate before the real history begins; the pages are rendered and sent again on every
        // call.
        List<ChatMessage> messages =
        [
            new(ChatRole.System, ChatSystemPrompt),
            new(ChatRole.User, "Document pages:\n\n" + RenderPages(context)),
            new(ChatRole.Assistant, "I have read the pages. Ask your question.")
        ];

        // Only the last 10 turns are kept, or all of them when there are fewer, so history adds a
        // bounded amount to each prompt; with 14 turns, turns 5 to 14 are sent.
        foreach (var turn in history.TakeLast(10))
        {
            // Any domain role other than User maps to Assistant.
            messages.Add(new ChatMessage(
                turn.Role == Domain.Enums.ChatRole.User ? ChatRole.User : ChatRole.Assistant,
                turn.Content));
        }

        // The new question goes last so the model answers it rather than an earlier turn.
        messages.Add(new ChatMessage(ChatRole.User, question));

        // Through EnumeratorCancellation, ct also receives a token given via WithCancellation, and
        // it is passed on to stop the streaming call.
        await foreach (var update in _chatClient.GetStreamingResponseAsync(messages, cancellationToken: ct))
        {
            var text = update.Text;
            // Updates with no text are skipped, so callers receive only non-empty chunks.
            if (!string.IsNullOrEmpty(text)) yield return text;
        }
    }

    /// <summary>
    /// The category and premium frequency names here match the Description attributes on
    /// AiInsurancePolicyDto; changing one list without the other gives the model conflicting
    /// instructions.
    /// </summary>
    public const string ExtractionSystemPrompt =
        "You read Indian insurance policy documents (life, health, motor, home, travel and others) and return only the requested JSON. "
        + "Use ISO dates (yyyy-MM-dd). Give amounts in INR as plain numbers with no commas or symbols. "
        + "Use null for anything the document does not state; never invent a value. "
        + "category is one of: Term, WholeLife, Endowment, MoneyBack, Ulip, PensionAnnuity, ChildPlan, Health, "
        + "HealthFamilyFloater, CriticalIllness, PersonalAccident, Motor, Home, Travel, Other. "
        + "premiumFrequency is one of: Single, Monthly, Quarterly, HalfYearly, Yearly. "
        + "For every field you fill, add an entry to confidences with your confidence from 0 to 1.";

    /// <summary>
    /// The [p.N] citations depend on the page numbers that RenderPages writes into each page
    /// header.
    /// </summary>
    public const string ChatSystemPrompt =
        "You answer questions about one insurance policy using only the document pages provided. "
        + "After each statement of fact, cite the page it came from as [p.N]. "
        + "If the pages do not say, say so plainly rather than guessing. "
        + "Be short and concrete, in plain English; write amounts in ₹.";

    /// <summary>
    /// Writes each page, in the order given, as a header line, its trimmed text and a blank line. A
    /// page numbered 3 with text " Cover " becomes "--- Page 3 ---\nCover\n\n". An empty list gives
    /// an empty string, leaving only the caller's label in the message.
    /// </summary>
    public static string RenderPages(IReadOnlyList<DocumentPageText> pages)
    {
        StringBuilder sb = new();
        foreach (var page in pages)
        {
            sb.Append("--- Page ").Append(page.PageNumber).Append(" ---\n").Append(page.Text.Trim()).Append("\n\n");
        }
        return sb.ToString();
    }
}

// Shape the model fills in.
public sealed class AiInsurancePolicyDto
{
    /// <summary>
    /// Dates are kept as strings and amounts as decimal?, matching the prompt's ISO dates and plain
    /// numbers with no commas; any field may be null when the document does not state it.
    /// </summary>
    [System.ComponentModel.Description("Insurer company name as printed")]
    public string? Insurer { get; set; }
    [System.ComponentModel.Description("Product or plan name")]
    public string? PlanName { get; set; }
    [System.ComponentModel.Description("IRDAI UIN of the product, e.g. 101N001V01")]
    public string? Uin { get; set; }
    [System.ComponentModel.Description("Policy number as printed")]
    public string? PolicyNumber { get; set; }
    [System.ComponentModel.Description("One of: Term, WholeLife, Endowment, MoneyBack, Ulip, PensionAnnuity, ChildPlan, Health, HealthFamilyFloater, CriticalIllness, PersonalAccident, Motor, Home, Travel, Other")]
    public string? Category { get; set; }
    [System.ComponentModel.Description("Policyholder or proposer name")]
    public string? PolicyholderName { get; set; }
    /// <summary>
    /// A list, so a floater policy can name every insured member.
    /// </summary>
    [System.ComponentModel.Description("Names of every insured person: the life assured, or all floater members")]
    public List<string>? InsuredPersons { get; set; }
    [System.ComponentModel.Description("Date of commencement of risk, yyyy-MM-dd")]
    public string? DateOfCommencement { get; set; }
    [System.ComponentModel.Description("Policy term in years")]
    public int? PolicyTermYears { get; set; }
    [System.ComponentModel.Description("Premium paying term in years")]
    public int? PremiumPayingTermYears { get; set; }
    [System.ComponentModel.Description("Maturity date for life savings plans, yyyy-MM-dd")]
    public string? MaturityDate { get; set; }
    /// <summary>
    /// Kept apart from MaturityDate so savings-plan maturity and cover expiry are never merged into
    /// one field.
    /// </summary>
    [System.ComponentModel.Description("Policy end or expiry date for health, motor, home and travel covers, yyyy-MM-dd")]
    public string? PolicyEndDate { get; set; }
    [System.ComponentModel.Description("Sum assured, sum insured or insured declared value, in INR")]
    public decimal? SumAssured { get; set; }
    [System.ComponentModel.Description("Premium per instalment in INR, including tax when shown")]
    public decimal? PremiumAmount { get; set; }
    [System.ComponentModel.Description("One of: Single, Monthly, Quarterly, HalfYearly, Yearly")]
    public string? PremiumFrequency { get; set; }
    [System.ComponentModel.Description("Next premium due date, yyyy-MM-dd")]
    public string? NextPremiumDueDate { get; set; }
    [System.ComponentModel.Description("Grace period in days, when stated")]
    public int? GracePeriodDays { get; set; }
    [System.ComponentModel.Description("Nominee name")]
    public string? Nominee { get; set; }
    public List<AiRiderDto>? Riders { get; set; }
    public List<AiSurvivalBenefitDto>? SurvivalBenefits { get; set; }
    /// <summary>
    /// Held as a list of field-name and value pairs. Names follow the model's own spelling, for
    /// example policyNumber, not necessarily the C# property name.
    /// </summary>
    [System.ComponentModel.Description("Your confidence, 0 to 1, for each field you filled, keyed by that field's name")]
    public List<AiFieldConfidenceDto>? Confidences { get; set; }
}

/// <summary>
/// Each rider pairs a name with an optional sum assured.
/// </summary>
public sealed class AiRiderDto
{
    [System.ComponentModel.Description("Rider or add-on name")]
    public string? Name { get; set; }
    [System.ComponentModel.Description("Rider sum assured in INR, if shown")]
    public decimal? SumAssured { get; set; }
}

/// <summary>
/// One scheduled payout; the date stays a string like the other date fields.
/// </summary>
public sealed class AiSurvivalBenefitDto
{
    [System.ComponentModel.Description("Payout date, yyyy-MM-dd")]
    public string? Date { get; set; }
    [System.ComponentModel.Description("Amount in INR, if shown")]
    public decimal? Amount { get; set; }
}

/// <summary>
/// Value is nullable, so an entry can name a field without giving a confidence.
/// </summary>
public sealed class AiFieldConfidenceDto
{
    [System.ComponentModel.Description("Field name, e.g. policyNumber")]
    public string? Field { get; set; }
    [System.ComponentModel.Description("Confidence from 0 to 1")]
    public double? Value { get; set; }
}
