namespace TeldaRex.Application.Assistant;

/// <summary>
/// One conversation with the local language model. The context is kept, a turn is
/// <i>appended</i>, entries are <i>retracted</i> when the history is edited, and the whole
/// thing can be written to and read back out of a file.
/// </summary>
public interface ILanguageModelSession : IDisposable
{
    /// <summary>How many tokens the session currently holds, including the system prompt.</summary>
    int Position { get; }

    /// <summary>The context window the session was opened with.</summary>
    int ContextTokens { get; }

    /// <summary>
    /// How many tokens <paramref name="text"/> tokenizes to — what the prefill cap is
    /// checked against before a turn is entered.
    /// </summary>
    int CountTokens(string text, bool special);

    /// <summary>
    /// Tokenizes <paramref name="text"/> and enters it into the session, to be awaited
    /// before anything may generate against it.
    /// </summary>
    Task AppendAsync(string text, bool special, CancellationToken ct = default);

    /// <summary>
    /// Generates from the position the session is now at, one piece of text per
    /// iteration, until the model's own stop condition fires or the budget is spent.
    /// Concatenating the pieces yields the full completion.
    /// </summary>
    /// <param name="maxTokens">The runaway guard — the generation budget.</param>
    IAsyncEnumerable<string> GenerateAsync(int maxTokens, Sampling sampling, CancellationToken ct = default);

    /// <summary>
    /// Discards everything the session holds from <paramref name="position"/> onward, so
    /// a history that was edited rather than appended continues from where it diverged
    /// instead of repeating all of it.
    /// </summary>
    void Rewind(int position);

    /// <summary>
    /// Writes the session's state to a file and returns the byte count. Together with
    /// <see cref="LoadAsync"/> this is the re-open path: a resumed conversation's context is
    /// loaded rather than prefilled again.
    /// </summary>
    Task<long> SaveAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Reads a file written by <see cref="SaveAsync"/> back into this session. Returns
    /// false for a missing or incompatible file rather than throwing — the caller
    /// re-prefills from scratch.
    /// </summary>
    Task<bool> LoadAsync(string path, CancellationToken ct = default);
}
