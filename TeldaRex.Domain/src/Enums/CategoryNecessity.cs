namespace TeldaRex.Domain.Enums;

// Need vs. want for an expense category. Null on the entity means unset.
public enum CategoryNecessity
{
    /// <summary>
    /// Leaving the necessity unset is different from Need.
    /// </summary>
    Need = 0,
    Want = 1
}
