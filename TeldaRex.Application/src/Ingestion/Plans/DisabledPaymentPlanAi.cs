namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>AI off: the text is not mapped and the user types the stages in.</summary>
public sealed class DisabledPaymentPlanAi : IPaymentPlanAi
{
    public bool IsEnabled => false;
    public string SourceLabel => "Manual";

    /// <summary>
    /// The agreement value is not used here; every call gives the same manual draft whatever the
    /// text.
    /// </summary>
    public Task<PaymentPlanDraft> MapAsync(string text, decimal? agreementValue, CancellationToken ct = default)
        => Task.FromResult(PaymentPlanDraft.Manual(
            "AI is off, so the text was not mapped. Type the stages in."));
}
