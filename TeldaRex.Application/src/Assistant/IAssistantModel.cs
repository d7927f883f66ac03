namespace TeldaRex.Application.Assistant;

/// <summary>
/// How large a model the engine should load. <c>Auto</c> defers to the build; naming a size
/// forces it.
/// </summary>
public enum AssistantModelSize
{
    /// <summary>
    /// Auto is the zero value, so an unset option defers to the build.
    /// </summary>
    Auto,
    Small,
    Large,
}

/// <summary>
/// The inference seam. The whole application talks to this interface; the build supplies
/// the engine.
/// <para>
/// The application never touches the model's prompt format — format handling, sampling
/// defaults and stops all live behind this seam, so either engine is a one-class swap.
/// </para></summary>
public interface IAssistantModel
{
    /// <summary>Whether a model is available to this window at all — the whole-assistant gate.</summary>
    bool IsAvailable { get; }

    /// <summary>Shown where a line would have been.</summary>
    string? UnavailableReason { get; }

    /// <summary>Where the running model came from, so the about-model sheet knows what it is showing.</summary>
    string? SourceLabel { get; }

    /// <summary>Whether the running model is a slow tier — it sizes the thinking pill.</summary>
    bool IsSlow { get; }

    /// <summary>
    /// Streams the reply as text pieces; concatenating them yields the full completion.
    /// First use may load the model (<c>status</c> says so) and can throw when the model
    /// cannot load at all.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(
        AssistantPrompt prompt,
        IReadOnlyList<AssistantTurn> turns,
        int maxTokens,
        IProgress<string>? status = null,
        CancellationToken ct = default);
}
