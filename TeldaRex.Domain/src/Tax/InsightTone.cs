namespace TeldaRex.Domain.Tax;

// The tone of a tax insight.
public enum InsightTone
{
    Good,
    Watch,
    /// <summary>
    /// Act is the most urgent tone.
    /// </summary>
    Act,
    Neutral
}
