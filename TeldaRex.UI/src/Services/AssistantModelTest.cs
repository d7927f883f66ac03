namespace TeldaRex.App.Services;

/// <summary>What a short run of the on-device assistant model measured, and what it answered.</summary>
public sealed record AssistantModelTest(double PrefillTokensPerSecond, double DecodeTokensPerSecond, double LoadSeconds,
    bool StateRestored, string Answer);
