namespace TeldaRex.Application.Properties;

/// <summary>One line of the forecast — a rent receivable, a bill, a recurring demand, or a loan instalment due.</summary>
public sealed record ForecastItem(DateOnly Date, ForecastKind Kind, string Label, decimal Amount,
                                   Guid? PropertyId, Guid? LoanId, bool Estimated);
