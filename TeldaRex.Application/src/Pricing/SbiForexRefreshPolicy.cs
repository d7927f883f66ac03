using TeldaRex.Contracts;

namespace TeldaRex.Application.Pricing;

/// <summary>
/// The SBI TT BUY/SELL fixing schedule: SBI posts one pair per working day at 09:00 IST
/// and republishes at 14:00 IST, and its public forex page does not say which of the two
/// it carries — both posts are consumed, keyed by the IST date and the half-day they were fetched in.
/// </summary>
public static class SbiForexRefreshPolicy
{
    /// <summary>IST is UTC+05:30 with no daylight saving.</summary>
    public static readonly TimeSpan IndiaOffset = TimeSpan.FromHours(5.5);

    /// <summary>09:00 IST — the first publication of the day's pair.</summary>
    public static readonly TimeOnly MorningFrom = new(9, 0);

    /// <summary>14:00 IST — the 2 p.m. republication.</summary>
    public static readonly TimeOnly RepublishedFrom = new(14, 0);

    /// <summary>
    /// A check that came back without today's pair is retried a little later, not as soon as
    /// the refresh timer comes around again.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(1);

    /// <summary>The IST calendar date of <paramref name="now"/>.</summary>
    public static DateOnly TodayInIndia(DateTimeOffset now) => DateOnly.FromDateTime(now.ToOffset(IndiaOffset).DateTime);

    /// <summary>
    /// The check-in label of <paramref name="now"/>'s half-day: {IST date}/am until the 2 p.m.
    /// publication, /pm from then — fixed-length, so a lexicographic comparison orders two labels.
    /// Null before 09:00 IST (SBI publishes nothing until then).
    /// </summary>
    public static string? CheckIn(DateTimeOffset now)
    {
        // Convert to IST before taking the clock time, so the 09:00 and 14:00 cutoffs are measured
        // in IST whatever offset now carries. 05:00 UTC is 10:30 IST, which gives /am.
        var ist = now.ToOffset(IndiaOffset);
        var time = TimeOnly.FromDateTime(ist.DateTime);
        if (time < MorningFrom) return null;
        // The yyyy-MM-dd date plus "am" or "pm" keeps every label the same length, so ordinal
        // comparison sorts by date and then by half-day.
        return $"{ist:yyyy-MM-dd}/{(time < RepublishedFrom ? "am" : "pm")}";
    }

    /// <summary>
    /// Whether the refresh worker should check SBI at <paramref name="now"/>: never before 09:00 IST
    /// and never again once the current half-day's check completed. A failed attempt in the same
    /// half-day is retried after <see cref="RetryAfter"/> — a 14:00 check whose PM pair SBI has not
    /// posted must not spin away every timer tick — while an attempt from an earlier half-day does
    /// not hold back the new one.
    /// </summary>
    public static bool IsDue(DateTimeOffset now, string? lastDone, DateTimeOffset? lastTried)
    {
        // No label before 09:00 means nothing is due. A label equal to lastDone means this
        // half-day's check already completed.
        if (CheckIn(now) is not { } checkIn || checkIn == lastDone) return false;
        // A retry is due if nothing was ever tried, the last try fell in a different half-day, or
        // an hour has passed. A try at 14:10 without success is next due at 15:10.
        return lastTried is not { } tried
            || CheckIn(tried) != checkIn
            || now - tried >= RetryAfter;
    }

    /// <summary>A check completed only where the published pair carries today's IST date — SBI's
    /// page can still answer with the stale prior pair, which carries its own date.</summary>
    public static bool Completes(DateTimeOffset now, SbiForexRefreshDto? answer)
        => answer is not null && answer.Date == TodayInIndia(now);
}
