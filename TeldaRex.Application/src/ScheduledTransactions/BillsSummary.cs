namespace TeldaRex.Application.ScheduledTransactions;

/// <summary>
/// One month of bills, broken into what still needs paying and what is already
/// settled. Totals are magnitudes — a bill's amount may carry a sign, and the
/// dashboard only ever adds up absolute values.
/// </summary>
public sealed record BillsSummary(
    DateOnly Month,
    IReadOnlyList<ScheduledTransactionDto> Upcoming,
    IReadOnlyList<ScheduledTransactionDto> Paid)
{
    /// <summary>What is still owed this month, in magnitude terms.</summary>
    public decimal UpcomingTotal => Upcoming.Sum(b => Math.Abs(b.Amount));

    /// <summary>What has already gone out this month, in magnitude terms.</summary>
    public decimal PaidTotal => Paid.Sum(b => Math.Abs(b.Amount));

    /// <summary>Everything on this month's bill — the whole load to be carried.</summary>
    public decimal Total => UpcomingTotal + PaidTotal;

    /// <summary>
    /// How much of the load is already behind the user, between 0 and 1 — the arc
    /// fills with this. When nothing falls in the month the arc is simply empty.
    /// </summary>
    public double PaidProgress =>
        Total > 0m ? Math.Clamp((double)(PaidTotal / Total), 0, 1) : 0;

    /// <summary>True when the month has no bills at all, paid or otherwise.</summary>
    public bool IsEmpty => Upcoming.Count == 0 && Paid.Count == 0;
}
