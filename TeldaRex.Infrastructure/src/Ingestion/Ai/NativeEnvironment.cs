using System.Runtime.InteropServices;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Process environment that the native library can see.
/// </summary>
/// <remarks>
/// <para>
/// <c>Environment.SetEnvironmentVariable</c> puts the value into the runtime's own table.
/// ONNX Runtime does not ask the runtime; it calls libc's <c>getenv</c> directly, so the two
/// can disagree.
/// </para>
/// <para>
/// Calling <c>setenv</c> writes the same libc table the native code reads. The
/// <c>Environment</c> call is kept for .NET's own readers, and on Windows it is the only one made.
/// </para>
/// </remarks>
public static class NativeEnvironment
{
    [DllImport("libc", EntryPoint = "setenv", CharSet = CharSet.Ansi)]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "getenv", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetEnv(string name);

    public static void Set(string name, string value)
    {
        // Always set in .NET's own table first, so Environment.GetEnvironmentVariable sees it on
        // every platform.
        Environment.SetEnvironmentVariable(name, value);

        if (OperatingSystem.IsWindows()) return;

        try
        {
            // overwrite 1 replaces any value already set for this name.
            SetEnv(name, value, overwrite: 1);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No libc here; the Environment call above is all there is.
        }
    }

    /// <summary>
    /// Reads the native table, not .NET's, so it shows what native code will see; null on Unix when
    /// libc cannot be loaded.
    /// </summary>
    public static string? Get(string name)
    {
        if (OperatingSystem.IsWindows())
            return Environment.GetEnvironmentVariable(name);

        try
        {
            var ptr = GetEnv(name);
            // getenv returns a pointer into libc's own storage; it is copied into a managed string
            // at once and never freed here.
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
