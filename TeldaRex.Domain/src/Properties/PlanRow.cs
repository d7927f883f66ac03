using System;

namespace TeldaRex.Domain.Properties;

/// <summary>One row of a payment plan.</summary>
public sealed record PlanRow(
    int Order,
    string Name,
    decimal? Percent,
    decimal? Amount,
    bool GstApplicable,
    DateOnly? ExpectedDate);
