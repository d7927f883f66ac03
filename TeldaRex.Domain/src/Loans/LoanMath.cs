namespace TeldaRex.Domain.Loans;

public static class EmiMath
{
    /// <summary>Longest term, in months, that MonthsFor searches by default.</summary>
    public const int MaxMonths = 1200;

    /// <summary>
    /// 1200 is 12 months times 100 percent, so 9% a year gives 0.0075 a month.
    /// </summary>
    public static decimal MonthlyRate(decimal annualPercent) => annualPercent / MaxMonths;

    /// <summary>EMI = P × r × (1+r)^n / ((1+r)^n − 1). Zero interest is a straight divide, not a division by zero.</summary>
    public static decimal Emi(decimal principal, decimal annualPercent, int months)
    {
        if (months <= 0)
            throw new ArgumentOutOfRangeException(nameof(months), "At least one month.");
        // A principal of zero or less returns no EMI instead of throwing.
        if (principal <= 0)
            return 0M;

        var r = MonthlyRate(annualPercent);
        if (r == 0)
            return principal / months;

        // This grows as (1+r)^n, so very long terms at high rates can overflow decimal.
        var growth = Pow(1M + r, months);
        return principal * r * growth / (growth - 1M);
    }

    /// <summary>How many months a fixed EMI takes to clear a balance, by binary search rather than closed form:
    /// closed form needs logs and breaks at the zero-rate edge. Null when the EMI cannot clear the debt at all
    /// (it does not even cover one month's interest), so the UI can say so instead of looping forever.</summary>
    public static int? MonthsFor(decimal principal, decimal annualPercent, decimal emi, int maxMonths = MaxMonths)
    {
        if (principal <= 0)
            return 0;
        if (emi <= 0)
            return null;

        var r = MonthlyRate(annualPercent);
        // At r = 0 this is never true for a positive EMI, so zero-rate loans go on to the search.
        if (emi <= principal * r)
            return null; // the first month's interest alone is more than the EMI

        // Emi falls as months grow, so if even maxMonths needs more than the EMI, no term fits.
        if (Emi(principal, annualPercent, maxMonths) > emi)
            return null; // even the longest spread cannot bring the EMI down to what was asked

        var lo = 1;
        var hi = maxMonths;
        // This keeps the smallest term whose required EMI is at most the given EMI. Terms are
        // rounded up, never down.
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            var need = Emi(principal, annualPercent, mid);
            if (need <= emi) hi = mid; else lo = mid + 1;
        }

        return lo;
    }

    /// <summary>Simple interest for a number of days, for a lump sum or an arbitrary balance over part of a year.</summary>
    public static decimal InterestForDays(decimal principal, decimal annualPercent, int days, DayCount dayCount)
    {
        if (principal <= 0 || days <= 0 || annualPercent == 0)
            return 0M;

        // Anything other than Thirty360 uses a 365-day year, leap years included.
        var basis = dayCount == DayCount.Thirty360 ? 360M : 365M;
        return principal * annualPercent / 100M * days / basis;
    }

    /// <summary>Days between two dates under a convention.</summary>
    public static int Days(DateOnly from, DateOnly to, DayCount dayCount)
    {
        if (to <= from)
            return 0;

        if (dayCount == DayCount.Actual365)
            return to.DayNumber - from.DayNumber;

        // 30/360: every month is 30 days, the year is 360. A 31st becomes the 30th.
        var d1 = Math.Min(from.Day, 30);
        var d2 = Math.Min(to.Day, 30);

        // For 31 Jan to 1 Mar: 2×30 + (1−30) = 31 days.
        return (to.Year - from.Year) * 360
             + (to.Month - from.Month) * 30
             + (d2 - d1);
    }

    /// <summary>Integer power by repeated squaring, so Decimal is not pushed through Math.Pow's double pipeline.</summary>
    public static decimal Pow(decimal value, int exponent)
    {
        if (exponent < 0)
            throw new ArgumentOutOfRangeException(nameof(exponent));

        var result = 1M;
        var b = value;
        var e = exponent;
        while (e > 0)
        {
            if ((e & 1) == 1)
                result *= b;
            e >>= 1;
            // The final squaring is skipped; it would go unused and could overflow.
            if (e > 0)
                b *= b;
        }

        return result;
    }
}

/// <summary>A borrower's slice of the tax breaks for one year.</summary>
public sealed record BorrowerDeduction(
    Guid? MemberId,
    string Name,
    decimal SharePercent,
    decimal InterestShare,
    decimal Section24,
    decimal PrincipalShare,
    decimal Section80C);
