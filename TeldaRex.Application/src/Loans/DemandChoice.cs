namespace TeldaRex.Application.Loans;

/// <summary>A drawdown that can be entered, for the amount box's hint.</summary>
public sealed record DemandChoice(Guid Id, string Name, DateOnly DueDate, decimal Outstanding);
