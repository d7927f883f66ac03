namespace TeldaRex.Application.Analytics;

/// <summary>Which market's equity holdings to show. <c>All</c> means no filter.</summary>
public enum EquityMarket
{
    /// <summary>
    /// Keep All first, because as the zero value it is the default and means no filter.
    /// </summary>
    All,
    India,
    International,
}
