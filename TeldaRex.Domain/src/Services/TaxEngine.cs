using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

/// <summary>One disposal's gain and its holding characteristics.</summary>
public sealed record TaxableGain(DateOnly AcquiredDate, DateOnly SellDate, decimal Gain,
    SecurityKind Kind, bool IsEquityOriented = true);

/// <summary>Versioned capital-gains rates/thresholds.</summary>
public sealed record CapitalGainsRuleSet(decimal EquityStcgRate, decimal EquityLtcgRate, decimal EquityLtcgExemption, int EquityLtcgMonths);
