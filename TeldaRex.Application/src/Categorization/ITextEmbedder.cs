/*
 * Turns a batch of texts into float vectors, behind an enabled flag.
 */
namespace TeldaRex.Application.Categorization;

public interface ITextEmbedder
{
    bool IsEnabled { get; }

    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default);
}
