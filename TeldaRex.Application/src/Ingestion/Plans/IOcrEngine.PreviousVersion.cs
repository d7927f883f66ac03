namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// Image → text, on the device. Phones take a REST screenshot
/// from a browser, so screenshot import is how the app learns plans its
/// predecessor never told a machine about. Platform-divergent:
/// Android's is ML Kit Text Recognition v2 bundled; everywhere else (Linux/Win
/// dev and tests) an unsupported stub. No network.
/// </summary>
public interface IOcrEngine
{
    /// <summary>False off-Android — the caller hides screenshot import rather than erroring on tap.</summary>
    bool IsSupported { get; }

    /// <param name="image">The raw image bytes.</param>
    /// <param name="contentType">The MIME type — decoders key on it.</param>
    Task<OcrResult> RecognizeAsync(byte[] image, string contentType, CancellationToken ct = default);
}
