/*
 * How often a premium falls due; Single is 0, the default value.
 */
namespace TeldaRex.Domain.Enums;

public enum PremiumFrequency
{
    Single = 0,
    Monthly = 1,
    Quarterly = 2,
    HalfYearly = 3,
    Yearly = 4
}
