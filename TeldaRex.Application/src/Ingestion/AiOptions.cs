namespace TeldaRex.Application.Ingestion;

using System.Text;

/// <summary>
/// How a statement gets parsed when the format-specific parsers are not confident.
/// Bound from <c>appsettings.json "Ai"</c>.
/// </summary>
/// <remarks>
/// "the client doesn't have the hardware to run... alternatively we would use external API key" — so the
/// default is <see cref="AiExtractionMode.Off"/>. A non-technical user's app should not silently send
/// credit-card numbers to a third party, and should not need 8 GB of model weights to read a payslip.
/// </remarks>
public sealed record AiOptions
{
    public const string SectionName = "Ai";

    public AiExtractionMode Mode { get; init; } = AiExtractionMode.Off;

    /// <summary>
    /// OpenAI-compatible chat-completions endpoint — an Ollama server for <see cref="AiExtractionMode.LocalServer"/>,
    /// or e.g. <c>https://api.openai.com/v1</c> for <see cref="AiExtractionMode.Cloud"/>.
    /// </summary>
    public string Endpoint { get; init; } = "http://localhost:11434/v1";

    public string Model { get; init; } = "";

    /// <summary>Required for <see cref="AiExtractionMode.Cloud"/>; never logged.</summary>
    public string ApiKey { get; init; } = "";

    /// <summary>
    /// A format-specific parser result below this triggers AI extraction for that statement.
    /// "How accurate is the parser for different statements?" — this is the threshold that decides when
    /// the parser is not accurate enough to trust unattended.
    /// </summary>
    public double ParserConfidenceThreshold { get; init; } = 0.5;

    /// <summary>
    /// Explicit context window, or <c>null</c> to let the server decide.
    /// </summary>
    public int? ContextTokens { get; init; }

    /// <summary>
    /// Off and LocalEmbedded need no endpoint, so a new mode must be added here and to IsLocal
    /// deliberately.
    /// </summary>
    public bool UsesEndpoint => Mode is AiExtractionMode.LocalServer or AiExtractionMode.Cloud;

    /// <summary>True when the statement text stays on the machine.</summary>
    public bool IsLocal => Mode is AiExtractionMode.Off or AiExtractionMode.LocalEmbedded or AiExtractionMode.LocalServer;

    /// <summary>
    /// This replaces the record's generated member printing, so ToString and logging show only
    /// whether an API key is set, never its value. A property added to this record must be appended
    /// here by hand or it will not be printed.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Mode = ").Append(Mode);
        builder.Append(", Endpoint = ").Append(Endpoint);
        builder.Append(", Model = ").Append(Model);
        // An empty key prints as nothing, so a log shows at a glance whether Cloud mode has a
        // key at all.
        builder.Append(", ApiKey = ").Append(string.IsNullOrEmpty(ApiKey) ? "" : "***");
        builder.Append(", ParserConfidenceThreshold = ").Append(ParserConfidenceThreshold);
        builder.Append(", ContextTokens = ").Append(ContextTokens);
        builder.Append(", UsesEndpoint = ").Append(UsesEndpoint);
        builder.Append(", IsLocal = ").Append(IsLocal);
        return true;
    }
}
