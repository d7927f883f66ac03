namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// The one Android-specific setting for the on-device model.
/// </summary>
/// <remarks>
/// Sets <c>ORT_GQA_DISABLE_FLASH_ATTENTION</c> so ONNX Runtime's GroupQueryAttention kernel does
/// not take its flash-attention path. ORT reads it through native <c>getenv</c>, so it has to be
/// set natively too; see <see cref="NativeEnvironment"/>. Applied on Android only.
/// </remarks>
public static class OnnxAndroidAttention
{
    public const string VariableName = "ORT_GQA_DISABLE_FLASH_ATTENTION";

    public static void Apply(bool isAndroid)
    {
        // Native code only reads the value when its environment is created, so this has to run
        // before the on-device model is loaded.
        if (isAndroid) NativeEnvironment.Set(VariableName, "1");
    }
}
