namespace TeldaRex.Domain.Common;

// Indian FY: 1 April (year) → 31 March (year+1), identified by its start year.
// From TaxYearFrom on, the window is labelled a "tax year"; earlier years keep
// the FY label together with their assessment year.
public readonly record struct FinancialYear(int StartYear) : IComparable<FinancialYear>
{
    // First start year labelled "Tax year".
    public const int TaxYearFrom = 2026;

    /// <summary>
    /// 15 Mar 2026 falls in FY 2025 and 1 Apr 2026 in FY 2026.
    /// </summary>
    public static FinancialYear Of(DateOnly date) =>
        new(date.Month >= 4 ? date.Year : date.Year - 1);

    public DateOnly Start => new(StartYear, 4, 1);
    /// <summary>
    /// Inclusive end; Contains compares both bounds inclusively.
    /// </summary>
    public DateOnly End => new(StartYear + 1, 3, 31);

    /// <summary>
    /// Two-digit suffix from modulo: 2025 → "FY 2025-26", and 2099 → "FY 2099-00".
    /// </summary>
    public string Label => $"FY {StartYear}-{(StartYear + 1) % 100:00}";

    // "FY 2025-26 (AY 2026-27)" before TaxYearFrom, "Tax year 2026-27" from it.
    public string TaxLabel => StartYear < TaxYearFrom
        ? $"{Label} (AY {StartYear + 1}-{(StartYear + 2) % 100:00})"
        : $"Tax year {StartYear}-{(StartYear + 1) % 100:00}";

    /// <summary>
    /// The label without a prefix, e.g. "2025-26".
    /// </summary>
    public string Short => $"{StartYear}-{(StartYear + 1) % 100:00}";

    public FinancialYear Next() => new(StartYear + 1);
    public FinancialYear Previous() => new(StartYear - 1);

    public bool Contains(DateOnly date) => date >= Start && date <= End;

    /// <summary>
    /// Ordered by start year alone, matching date order.
    /// </summary>
    public int CompareTo(FinancialYear other) => StartYear.CompareTo(other.StartYear);
    public override string ToString() => Label;
}
