namespace TeldaRex.Domain.Loans;

/// <summary>Rounding applied to the schedule's money figures. EMI and interest round independently.</summary>
public sealed record RoundingPolicy(
    int EmiDecimals = 0,
    int InterestDecimals = 2,
    MidpointRounding Mode = MidpointRounding.AwayFromZero)
{
    /// <summary>Loan-company arithmetic: whole-rupee EMIs, paise on interest, half-up.</summary>
    public static RoundingPolicy Indian { get; } = new();

    /// <summary>
    /// With the defaults, 12345.5 becomes 12346, since half rounds away from zero rather than to
    /// the even neighbour.
    /// </summary>
    public decimal Emi(decimal value) => Math.Round(value, EmiDecimals, Mode);

    /// <summary>
    /// Rounds to InterestDecimals independently of Emi, so 1234.565 becomes 1234.57 while an EMI of
    /// the same value would become 1235.
    /// </summary>
    public decimal Interest(decimal value) => Math.Round(value, InterestDecimals, Mode);

    /// <summary>
    /// Balances always keep two places whatever the policy says, and share only the midpoint mode.
    /// </summary>
    public decimal Balance(decimal value) => Math.Round(value, 2, Mode);
}

/// <summary>
/// The contract a loan was sanctioned under: the terms the repayment schedule is built against.
/// </summary>
/// <param name="StartDate">First disbursement.</param>
/// <param name="PaymentDay">Day of month the EMI falls due, 1–28.</param>
/// <param name="Repayment">Whether simple interest accrues before the first EMI.</param>
/// <param name="Interest">How interest accrues between events.</param>
/// <param name="DayCount">Year length under <see cref="InterestMethod.DailyReducing"/>.</param>
/// <param name="DefaultReset">Reset applied to a rate change that names no mode.</param>
/// <param name="Rounding">Money rounding; <c>null</c> for the Indian defaults.</param>
/// <param name="EmiStartDate">First EMI date.</param>
public sealed record LoanSpec(
    decimal SanctionedAmount,
    decimal AnnualRatePercent,
    int TenureMonths,
    DateOnly StartDate,
    int PaymentDay = 5,
    RepaymentPolicy Repayment = RepaymentPolicy.PreEmiThenEmi,
    InterestMethod Interest = InterestMethod.DailyReducing,
    DayCount DayCount = DayCount.Actual365,
    RateResetMode DefaultReset = RateResetMode.KeepEmiAdjustTenure,
    RoundingPolicy? Rounding = null,
    DateOnly? EmiStartDate = null)
{
    /// <summary>
    /// A null Rounding falls back to the shared Indian instance, so callers never see null here.
    /// </summary>
    public RoundingPolicy RoundingPolicy => Rounding ?? RoundingPolicy.Indian;

    /// <summary>Rejects a contract that could not name a payment schedule.</summary>
    public void Validate()
    {
        // Zero is rejected as well, since a loan of nothing has no schedule to build.
        if (SanctionedAmount <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(SanctionedAmount), "The sanctioned amount must be positive.");
        }

        // A zero rate passes, giving an interest-free loan; only negatives are refused.
        if (AnnualRatePercent < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(AnnualRatePercent), "The rate cannot be negative.");
        }

        if (TenureMonths <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TenureMonths), "The tenure must be at least one month.");
        }

        // Capped at 28 so every month, February included, has the due day.
        if (PaymentDay is < 1 or > 28)
        {
            throw new ArgumentOutOfRangeException(nameof(PaymentDay), "The payment day must be between 1 and 28.");
        }
    }
}
