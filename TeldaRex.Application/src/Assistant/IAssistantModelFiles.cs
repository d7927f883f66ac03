namespace TeldaRex.Application.Assistant;

/// <summary>
/// Where the local model's files live on this device and how it is run. The build injects
/// one of these or none.
/// </summary>
public interface IAssistantModelFiles
{
    /// <summary>
    /// ReadyModelPath is null when no model file is ready on this device yet.
    /// </summary>
    AssistantModelSpec Spec { get; }
    string? ReadyModelPath { get; }
    string StateDirectory { get; }
    LocalModelOptions Options { get; }
    bool IsPhone { get; }
}
