namespace TeldaRex.Application.Properties;

/// <summary>What a cash-flow forecast line comes from.</summary>
public enum ForecastKind
{
    /// <summary>
    /// Each kind marks the source of a forecast line, and lines of all kinds are summed per month.
    /// </summary>
    Demand,
    ExpectedStage,
    Instalment,
    PropertyBill,
}
