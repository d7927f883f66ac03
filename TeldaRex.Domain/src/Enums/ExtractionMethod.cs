namespace TeldaRex.Domain.Enums;

public enum ExtractionMethod
{
    Unknown = 0,
    /// <summary>
    /// Deterministic means parsed by rules rather than by AI.
    /// </summary>
    Deterministic = 1,
    Ai = 2,
    Manual = 3,

    // Several files committed as one unit.
    Bundle = 4
}
