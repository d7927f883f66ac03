namespace TeldaRex.Application.Insurance;

/// <summary>
/// AI off. Callers are expected to check <c>IsEnabled</c> before calling, so the
/// throws exist only to fail loudly rather than silently if that check is ever
/// missed.
/// </summary>
public sealed class DisabledInsuranceAi : IInsuranceAi
{
    public bool IsEnabled => false;
    public string SourceLabel => "AI · Off";
    /// <summary>
    /// Zero, so no document text is budgeted for context while AI is off.
    /// </summary>
    public int ContextBudgetChars => 0;

    public Task<InsurancePolicyDraft> ExtractAsync(
        IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default) =>
        throw new InvalidOperationException("AI is off. Turn it on in Settings to read policy documents.");

    /// <summary>
    /// Not async, so the exception is thrown at the call itself, before any enumeration begins.
    /// </summary>
    public IAsyncEnumerable<string> StreamAnswerAsync(
        string question, IReadOnlyList<ChatTurn> history,
        IReadOnlyList<DocumentPageText> context, CancellationToken ct = default) =>
        throw new InvalidOperationException("AI is off. Turn it on in Settings to ask about a policy.");
}
