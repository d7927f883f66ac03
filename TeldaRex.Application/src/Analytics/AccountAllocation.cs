namespace TeldaRex.Application.Analytics;

/// <summary>
/// Investment value vs current value for one brokerage account; unrealised P&amp;L is current
/// minus investment value.
/// </summary>
public sealed record AccountAllocation(Guid AccountId, string AccountName, decimal InvestmentValue, decimal CurrentValue)
{
    /// <summary>
    /// Negative when the account is worth less than was invested, e.g. 900 − 1000 = −100.
    /// </summary>
    public decimal Unrealised => CurrentValue - InvestmentValue;
}
