/*
 * Wraps the on-device Qwen generator as an insurance AI with two jobs: turning policy pages into a
 * draft and streaming answers to questions about them. Both jobs render the pages with
 * OpenAiCompatibleInsuranceAi.RenderPages and pair them with a system prompt through
 * OnnxQwenGenerator.BuildPrompt. They then hand the prompt to the same _engine. Each throws until
 * the engine reports ready, so callers should check IsEnabled first. Extraction runs the blocking
 * Generate on a thread-pool task and maps the JSON through InsuranceDraftMapper, while Q&A passes
 * the engine's stream through piece by piece.
 */
using System.Runtime.CompilerServices;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Ai;

namespace TeldaRex.App.Services;

/// <summary>
/// Policy extraction and Q&A backed by the on-device Qwen3 model. The pages and the recent turns go
/// to the model, and the answer cites the pages it draws on as [p.N].
/// </summary>
public sealed class OnnxInsuranceAi : IInsuranceAi
{
    public const string Label = "AI · On-device (Qwen3)";
    /// <summary>
    /// Exposed as ContextBudgetChars; neither method here trims the pages, so the caller has to
    /// keep the context within this size.
    /// </summary>
    public const int BudgetChars = 24_000;

    /// <summary>
    /// The keys and enum names asked for here are what InsuranceDraftMapper.FromJson later
    /// receives, so the two have to stay in step.
    /// </summary>
    private const string ExtractionSystem =
        """
        You read Indian insurance policy documents and reply with ONLY a JSON object with these keys: insurer, planName, uin, policyNumber, category, policyholderName, insuredPersons (array of strings), dateOfCommencement, policyTermYears, premiumPayingTermYears, maturityDate, policyEndDate, sumAssured, premiumAmount, premiumFrequency, nextPremiumDueDate, gracePeriodDays, nominee, riders (array of {name, sumAssured}), survivalBenefits (array of {date, amount}), confidences (an object giving, for each field you filled, how sure you are as a number from 0 to 1, e.g. {"policyNumber": 0.9, "premiumAmount": 0.8}). Dates are yyyy-MM-dd; amounts are plain INR numbers; use null for anything not stated; never invent. category is one of Term, WholeLife, Endowment, MoneyBack, Ulip, PensionAnnuity, ChildPlan, Health, HealthFamilyFloater, CriticalIllness, PersonalAccident, Motor, Home, Travel, Other. premiumFrequency is one of Single, Monthly, Quarterly, HalfYearly, Yearly.
        """;

    private OnnxQwenGenerator _engine;

    public OnnxInsuranceAi(OnnxQwenGenerator generator) { _engine = generator; }

    public bool IsEnabled => _engine.IsReady;
    public string SourceLabel => Label;
    public int ContextBudgetChars => BudgetChars;

    public Task<InsurancePolicyDraft> ExtractAsync(IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("The on-device model isn't downloaded yet (Settings → AI → Download model).");
        // Task.Run moves the synchronous Generate call off the caller's thread. The token only
        // stops a task that has not started yet, which is why it is also passed to Generate.
        return Task.Run(() =>
        {
            var prompt = OnnxQwenGenerator.BuildPrompt(ExtractionSystem,
                new[] { ("user", OpenAiCompatibleInsuranceAi.RenderPages(pages)) });
            // The reply is capped at 1500 tokens, and HasCompleteObject is passed as the test the
            // output must meet.
            var json = _engine.Generate(prompt, maxTokens: 1500, ct,
                acceptWhen: Application.Common.ModelJson.HasCompleteObject);
            // A null result is taken to mean the pages did not fit in one pass, so a manual draft
            // tagged with Label is returned instead of an exception.
            if (json == null)
                return InsurancePolicyDraft.Manual("This document is longer than the on-device model can read in one pass. Fill the details in by hand, or switch to a local server or cloud model and upload again.") with { Source = Label };
            return InsuranceDraftMapper.FromJson(json, Label);
        }, ct);
    }

    public async IAsyncEnumerable<string> StreamAnswerAsync(
        string question, IReadOnlyList<ChatTurn> history, IReadOnlyList<DocumentPageText> context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("The on-device model isn't downloaded yet (Settings → AI → Download model).");

        // The pages travel as one prefixed turn with a fixed acknowledgement so the model stays grounded
        // across follow-ups.
        var messages = new List<(string Role, string Content)>
        {
            ("user", "Document pages:\n\n" + OpenAiCompatibleInsuranceAi.RenderPages(context)),
            ("assistant", "I have read the pages. Ask your question."),
        };
        // Only the last six turns are replayed after the pages and the acknowledgement; a ten-turn
        // history sends turns 5 to 10, which keeps the prompt bounded.
        foreach (var turn in history.TakeLast(6))
            messages.Add((turn.Role == ChatRole.User ? "user" : "assistant", turn.Content));
        // The new question goes last so the model answers it rather than an earlier turn.
        messages.Add(("user", question));

        var prompt = OnnxQwenGenerator.BuildPrompt(
            "You answer questions about one insurance policy using only the document pages provided. After each statement of fact, cite the page it came from as [p.N]. If the pages do not say, say so plainly rather than guessing. Be short and concrete, in plain English; write amounts in ₹.",
            messages);
        // Answers are capped at 600 tokens and yielded as they arrive; the token marked
        // EnumeratorCancellation reaches the engine's stream.
        await foreach (var piece in _engine.StreamAsync(prompt, maxTokens: 600, ct))
            yield return piece;
    }
}
