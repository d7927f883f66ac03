using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;
using TeldaRex.Application.Assistant;

namespace TeldaRex.Infrastructure.Llm;

/// <summary>
/// The native llama.cpp bindings, and the only place that loads <c>libllama</c>.
///
/// Everything above this depends on <see cref="ILocalLanguageModel"/>; everything here depends on
/// <c>LlamaNative</c>. When that library is absent from a build, <see cref="IsAvailable"/> is false.
/// </summary>
public sealed class LlamaLocalModel : ILocalLanguageModel
{
    private static readonly Lock InitGate = new();
    /// <summary>
    /// This is null until the first attempt. After that it caches success or failure for the rest
    /// of the process, and a failed load is never retried.
    /// </summary>
    private static bool? _available;
    private static IReadOnlyList<string> _devices = [];

    private readonly ILogger<LlamaLocalModel> _log;
    private readonly string? _backendDirectory;

    public LlamaLocalModel(ILogger<LlamaLocalModel> log, string? backendDirectory = null)
    {
        _log = log;
        _backendDirectory = backendDirectory;
    }

    public bool IsAvailable => EnsureInitialised();

    public IReadOnlyList<string> Devices
    {
        get { EnsureInitialised(); return _devices; }
    }

    /// <summary>
    /// Loads the backend the once. A lock rather than a check-then-set, since two callers reaching
    /// it together should neither skip the load nor load it twice.
    /// </summary>
    private bool EnsureInitialised()
    {
        using var _ = InitGate.EnterScope();
        if (_available is { } known)
            return known;

        try
        {
            LlamaNative.Init(string.IsNullOrEmpty(_backendDirectory) ? null : _backendDirectory);

            // Returned as one string rather than marshalled as an array of strings.
            var needed = LlamaNative.Devices(null, 0);
            var buffer = new byte[needed + 1];
            LlamaNative.Devices(buffer, buffer.Length);
            _devices = Encoding.UTF8.GetString(buffer, 0, needed)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line =>
                {
                    var parts = line.Split('\t');
                    // Lines are "kind\tbackend\tname". A CPU shows as just its name, any other
                    // kind as "kind: name (backend)". A line that doesn't split into three parts
                    // is kept as it is.
                    return parts is [var kind, var backend, var name]
                        ? kind == "CPU" ? name : $"{kind}: {name} ({backend})"
                        : line;
                })
                .ToList();

            _available = true;
            _log.LogInformation("llama.cpp ready; devices: {Devices}", string.Join("; ", _devices));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Not an error: this build doesn't ship the runtime, and everything else carries on.
            _log.LogInformation("llama.cpp is not available in this build: {Message}", ex.Message);
            _available = false;
        }
        return _available.Value;
    }

    public Task<ILanguageModelSession> OpenAsync(string modelPath, LocalModelOptions options, CancellationToken ct = default) =>
        !IsAvailable
            ? throw new InvalidOperationException("The on-device runtime is not available in this build.")
            : Task.Run(() =>
            {
                var error = new byte[512];
                // A GPU layer count of -1 offloads as much as possible, while 0 keeps the model on
                // the CPU. A zero handle means failure, with the reason written into the error
                // buffer.
                var handle = LlamaNative.Open(modelPath, options.ContextTokens, options.Threads, options.UseGpu ? -1 : 0, error, error.Length);
                return handle == 0
                    ? throw new InvalidOperationException($"Could not open {Path.GetFileName(modelPath)}: {Encoding.UTF8.GetString(error).TrimEnd('\0')}")
                    : (ILanguageModelSession)new LlamaSession(handle);
            }, ct);
}

/// <summary>
/// One loaded model and its cache. Every native call goes through one lock, since two operations
/// on one session at once would corrupt what's cached.
/// </summary>
internal sealed class LlamaSession : ILanguageModelSession
{
    private nint _handle;
    private readonly Lock _gate = new();

    public LlamaSession(nint handle) => _handle = handle;

    /// <summary>
    /// Every call after Dispose throws here rather than passing a zero handle to native code.
    /// </summary>
    private nint Handle => _handle == 0 ? throw new ObjectDisposedException(nameof(LlamaSession)) : _handle;

    public int Position => LlamaNative.Position(Handle);

    public int ContextTokens => LlamaNative.ContextSize(Handle);

    public int CountTokens(string text, bool special) => Tokenize(text, special).Length;

    private int[] Tokenize(string text, bool special)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var specialFlag = special ? 1 : 0;
        var needed = LlamaNative.Tokenize(Handle, bytes, bytes.Length, null, 0, 0, specialFlag);
        // A non-negative result with an empty output buffer means no tokens are needed. A negative
        // one is the token count, negated.
        if (needed >= 0)
            return [];

        var tokens = new int[-needed];
        var written = LlamaNative.Tokenize(Handle, bytes, bytes.Length, tokens, tokens.Length, 0, specialFlag);
        // A short write is cut down to what was actually written. A negative count yields an empty
        // array.
        return written == tokens.Length ? tokens : tokens[..Math.Max(0, written)];
    }

    public Task AppendAsync(string text, bool special, CancellationToken ct = default) => Task.Run(() =>
    {
        // llama.cpp keeps per-sequence state; two operations on one session at once would corrupt
        // what's cached.
        lock (_gate)
        {
            var tokens = Tokenize(text, special);
            if (tokens.Length == 0) return;

            var result = LlamaNative.Append(Handle, tokens, tokens.Length);
            // 1 means the context is full. Any other non-zero value is a decode failure.
            if (result == 1)
                throw new InvalidOperationException($"The conversation no longer fits the model's context ({ContextTokens} tokens).");
            if (result != 0)
                throw new InvalidOperationException($"The model could not read the text (llama_decode {result}).");
        }
    }, ct);

    public async IAsyncEnumerable<string> GenerateAsync(int maxTokens, Sampling sampling, [EnumeratorCancellation] CancellationToken ct = default)
    {
        LlamaNative.SetSampling(Handle, sampling.Temperature, sampling.TopP, sampling.TopK, sampling.Seed);

        // Streamed a token at a time off the calling thread, so the page repaints as they land
        // rather than after the whole reply. Bytes, not chars — a character can be cut across two
        // tokens, and decoding each token on its own would corrupt it.
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[256];
        var text = new char[512];
        // The lock is taken per token rather than for the whole reply, so a Rewind or Append can
        // slip in between tokens.
        for (var produced = 0; produced < maxTokens; produced++)
        {
            ct.ThrowIfCancellationRequested();
            var pulled = await Task.Run(() =>
            {
                lock (_gate)
                    return LlamaNative.Next(Handle);
            }, ct);
            if (pulled < 0 || LlamaNative.IsEnd(Handle, pulled) != 0) yield break;

            var length = LlamaNative.Piece(Handle, pulled, buffer, buffer.Length);
            // A piece of zero length is skipped but still counts against maxTokens.
            if (length <= 0) continue;

            // With flush false, the decoder holds back an incomplete UTF-8 sequence until the next
            // piece finishes it.
            var chars = decoder.GetChars(buffer, 0, length, text, 0, flush: false);
            if (chars > 0) yield return new string(text, 0, chars);
        }
    }

    public void Rewind(int position)
    {
        lock (_gate)
            if (LlamaNative.Truncate(Handle, position) != 0)
                throw new ArgumentOutOfRangeException(nameof(position));
    }

    public Task<long> SaveAsync(string path, CancellationToken ct = default) => Task.Run(() =>
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to ".partial" and then moving over the target means a failed save never
            // replaces an existing file with a broken one.
            var tempPath = path + ".partial";
            var written = LlamaNative.Save(Handle, tempPath);
            if (written <= 0)
            {
                File.Delete(tempPath);
                return 0L;
            }
            File.Move(tempPath, path, overwrite: true);
            return written;
        }
    }, ct);

    public Task<bool> LoadAsync(string path, CancellationToken ct = default) => Task.Run(() =>
    {
        lock (_gate)
            return File.Exists(path) && LlamaNative.Load(Handle, path) >= 0;
    }, ct);

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose does nothing, so the native handle is closed only once.
            if (_handle == 0) return;
            LlamaNative.Close(_handle);
            _handle = 0;
        }
    }
}
