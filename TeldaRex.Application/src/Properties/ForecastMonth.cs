using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>One bar of a forecast: a month and what's due in it.</summary>
public sealed record ForecastMonth(DateOnly Month, IReadOnlyList<ForecastItem> Items, bool IsSpike)
{
    /// <summary>
    /// Sums every item whatever its kind, so rent receivables count alongside bills and
    /// instalments; an empty month totals zero. Bills are also inside Demands, so adding Demands,
    /// Instalments and Bills counts bills twice.
    /// </summary>
    public decimal Total => Items.Sum(i => i.Amount);

    /// <summary>Bills and recurring demands due this month.</summary>
    public decimal Demands => Items.Where(i => i.Kind is ForecastKind.PropertyBill or ForecastKind.Demand).Sum(i => i.Amount);

    /// <summary>Loan instalments due this month — money you owe.</summary>
    public decimal Instalments => Items.Where(i => i.Kind == ForecastKind.Instalment).Sum(i => i.Amount);

    /// <summary>Property bills (water, maintenance, …) due this month — spend on the property.</summary>
    public decimal Bills => Items.Where(i => i.Kind == ForecastKind.PropertyBill).Sum(i => i.Amount);
}
