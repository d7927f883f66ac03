/*
 * Holds the two downloadable model specs and turns the user's size choice into one. Small and
 * Large map straight to their spec; any other choice picks Large only on desktop with at least
 * LargeModelMemory.
 */
namespace TeldaRex.Application.Assistant;

public sealed record AssistantModelSpec(AssistantModelSize Size, string Name, string Repo, string File, string SizeHint, long ApproximateBytes);

public static class AssistantModelChoice
{
    /// <summary>
    /// 16 GiB, or 17,179,869,184 bytes; a desktop reporting 16,000,000,000 bytes falls short and
    /// gets Small under Auto.
    /// </summary>
    public const long LargeModelMemory = 16L * 1024 * 1024 * 1024;

    public static readonly AssistantModelSpec Small = new(AssistantModelSize.Small, "Qwen3-4B-Instruct", "example-publisher/teldarex-qwen3-4b-instruct-2507-gguf", "qwen3-4b-instruct-2507-q4_0.gguf", "~2.3 GB", 2_370_000_000L);
    public static readonly AssistantModelSpec Large = new(AssistantModelSize.Large, "Qwen3-14B", "example-publisher/teldarex-qwen3-14b-gguf", "qwen3-14b-q4_k_m.gguf", "~9 GB", 9_000_000_000L);

    /// <summary>What Auto means: the big one on desktop where there is the memory for it, the small one everywhere else.</summary>
    public static AssistantModelSpec Resolve(AssistantModelSize chosen, bool isDesktop, long totalMemoryBytes) => chosen switch
    {
        AssistantModelSize.Small => Small,
        AssistantModelSize.Large => Large,
        _ => isDesktop && totalMemoryBytes >= LargeModelMemory ? Large : Small
    };
}
