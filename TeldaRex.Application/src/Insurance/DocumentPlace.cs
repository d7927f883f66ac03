namespace TeldaRex.Application.Insurance;

/// <summary>Where a policy document's bytes live.</summary>
public enum DocumentPlace
{
    /// <summary>
    /// Both means the bytes are on the device and in the cloud; Missing means neither holds them.
    /// </summary>
    Device,
    Cloud,
    Both,
    Missing,
}
