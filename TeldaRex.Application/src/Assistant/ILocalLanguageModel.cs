namespace TeldaRex.Application.Assistant;

/// <summary>
/// The local language model runtime: whether it can run here, on which devices, and opening
/// a session on a model file.
/// </summary>
public interface ILocalLanguageModel
{
    /// <summary>
    /// Check IsAvailable before OpenAsync. Devices lists where the runtime can run.
    /// </summary>
    bool IsAvailable { get; }

    IReadOnlyList<string> Devices { get; }

    /// <summary>
    /// The caller owns the returned session and must dispose it.
    /// </summary>
    Task<ILanguageModelSession> OpenAsync(string modelPath, LocalModelOptions options,
        CancellationToken ct = default);
}
