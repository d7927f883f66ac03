/*
 * Two immutable records with value equality carry default sampling and local-model settings,
 * overridable per parameter.
 */
namespace TeldaRex.Application.Assistant;

public sealed record Sampling(
    float Temperature = 0.2f,
    float TopP = 0.9f,
    int TopK = 40,
    uint Seed = 7);

public sealed record LocalModelOptions(
    int ContextTokens = 8192,
    int Threads = 0,
    bool UseGpu = true);
