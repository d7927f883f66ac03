namespace TeldaRex.Application.Ingestion;

/// <summary>
/// How statement text is turned into a transaction list.
/// Besides <see cref="Off"/>, there is on-device inference
/// (<see cref="LocalEmbedded"/>), a user-configured local server
/// (<see cref="LocalServer"/>) and BYO cloud (<see cref="Cloud"/>).
/// </summary>
public enum AiExtractionMode
{
    /// <summary>No AI at all — explicit opt-out; heuristics or staging.</summary>
    Off = 0,

    /// <summary>Against the backend's on-device (ONNX) model.</summary>
    LocalEmbedded = 1,

    /// <summary>Against the user's Ollama / LM Studio at their endpoint.</summary>
    LocalServer = 2,

    /// <summary>BYO cloud — rawText travels to the user's provider.</summary>
    Cloud = 3,
}
