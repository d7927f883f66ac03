using System.Runtime.InteropServices;

namespace TeldaRex.Infrastructure.Llm;

/// <summary>
/// The calls <see cref="LlamaLocalModel"/> makes into libllama: the trx_ entry points of the shim
/// built into it over llama.cpp. A handle is one opened model with its context; text crosses as
/// UTF-8 bytes, tokens as ints. A build that does not ship the library, or ships it without the
/// shim, fails the first call, which <see cref="LlamaLocalModel"/> reads as "not available here".
/// </summary>
internal static class LlamaNative
{
    private const string Lib = "llama";

    /// <summary>Loads the compute backends, from <paramref name="backendDirectory"/> when given.</summary>
    [DllImport(Lib, EntryPoint = "trx_init")]
    public static extern void Init([MarshalAs(UnmanagedType.LPUTF8Str)] string? backendDirectory);

    /// <summary>
    /// Writes the devices as "kind\tbackend\tname" lines into <paramref name="buffer"/> and returns
    /// the bytes the whole list needs, so a null buffer asks for the size.
    /// </summary>
    [DllImport(Lib, EntryPoint = "trx_devices")]
    public static extern int Devices(byte[]? buffer, int length);

    /// <summary>Zero on failure, with the reason written into <paramref name="error"/>.</summary>
    [DllImport(Lib, EntryPoint = "trx_open")]
    public static extern nint Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int contextTokens, int threads,
        int gpuLayers, byte[] error, int errorLength);

    /// <summary>Tokens the context holds.</summary>
    [DllImport(Lib, EntryPoint = "trx_position")]
    public static extern int Position(nint handle);

    [DllImport(Lib, EntryPoint = "trx_context_size")]
    public static extern int ContextSize(nint handle);

    /// <summary>
    /// llama_tokenize's contract: the count written, or the count needed, negated, when
    /// <paramref name="tokens"/> is too small.
    /// </summary>
    [DllImport(Lib, EntryPoint = "trx_tokenize")]
    public static extern int Tokenize(nint handle, byte[] text, int textLength, int[]? tokens, int maxTokens,
        int addBos, int special);

    /// <summary>Decodes the tokens into the context: 0, 1 when the context is full, else llama_decode's error.</summary>
    [DllImport(Lib, EntryPoint = "trx_append")]
    public static extern int Append(nint handle, int[] tokens, int count);

    [DllImport(Lib, EntryPoint = "trx_set_sampling")]
    public static extern void SetSampling(nint handle, float temperature, float topP, int topK, uint seed);

    /// <summary>Samples the next token and enters it into the context; negative on failure.</summary>
    [DllImport(Lib, EntryPoint = "trx_next")]
    public static extern int Next(nint handle);

    /// <summary>Non-zero when the token ends generation.</summary>
    [DllImport(Lib, EntryPoint = "trx_is_end")]
    public static extern int IsEnd(nint handle, int token);

    /// <summary>The token's text as UTF-8 bytes; returns the byte count.</summary>
    [DllImport(Lib, EntryPoint = "trx_piece")]
    public static extern int Piece(nint handle, int token, byte[] buffer, int length);

    /// <summary>Drops the context from <paramref name="position"/> on; non-zero when it cannot.</summary>
    [DllImport(Lib, EntryPoint = "trx_truncate")]
    public static extern int Truncate(nint handle, int position);

    /// <summary>Writes the context's state to a file; returns the bytes written, 0 or less on failure.</summary>
    [DllImport(Lib, EntryPoint = "trx_save")]
    public static extern int Save(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>Reads a state written by <see cref="Save"/>; negative when it is missing or does not fit.</summary>
    [DllImport(Lib, EntryPoint = "trx_load")]
    public static extern int Load(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Lib, EntryPoint = "trx_close")]
    public static extern void Close(nint handle);
}
