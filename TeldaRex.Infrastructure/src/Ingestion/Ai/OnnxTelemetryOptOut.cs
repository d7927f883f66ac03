namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Disables ONNX Runtime's built-in telemetry, so ingestion, the one path that handles a
/// statement, cannot send anything off-device on its own.
/// </summary>
/// <remarks>
/// <para>
/// Set natively, for the same reason as every other ORT setting in this namespace: ORT reads
/// its environment through native <c>getenv</c>, not the table
/// <c>Environment.SetEnvironmentVariable</c> writes (see <see cref="NativeEnvironment"/>).
/// </para>
/// <para>
/// Set it before the ORT environment is created.
/// </para>
/// </remarks>
public static class OnnxTelemetryOptOut
{
    public const string VariableName = "ORT_DISABLE_TELEMETRY";

    /// <summary>Idempotent; safe to call every time the process's host initializes.</summary>
    public static void Apply() => NativeEnvironment.Set(VariableName, "1");

    /// <summary>Reads the value back natively.</summary>
    public static string? ReadNative() => NativeEnvironment.Get(VariableName);
}
