using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Common;

/// <summary>
/// The series order for valuation snapshots. <see cref="TeldaRex.Domain.Common.BaseEntity"/>'s
/// <c>Id</c> is a random UUID: it cannot say which snapshot came first (ordering <i>by</i> it is as
/// arbitrary as not ordering at all) and has nothing to do with display order. Every series orders
/// by date and then by <c>Id</c> only to get a total order — never to imply the guid sorts.
/// </summary>
public static class SnapshotOrder
{
    /// <summary>
    /// Ties on AsOfDate are broken by Id only so repeated queries and pages return the same order.
    /// </summary>
    public static IOrderedQueryable<ValuationSnapshot> NewestFirst(this IQueryable<ValuationSnapshot> snapshots) =>
        snapshots.OrderByDescending(v => v.AsOfDate).ThenByDescending(v => v.Id);

    /// <summary>
    /// In-memory version; it must match the query version so loaded and queried series agree.
    /// </summary>
    public static IOrderedEnumerable<ValuationSnapshot> NewestFirst(this IEnumerable<ValuationSnapshot> snapshots) =>
        snapshots.OrderByDescending(v => v.AsOfDate).ThenByDescending(v => v.Id);

    /// <summary>
    /// Oldest-first is the exact mirror, so reversing one series yields the other.
    /// </summary>
    public static IOrderedQueryable<ValuationSnapshot> OldestFirst(this IQueryable<ValuationSnapshot> snapshots) =>
        snapshots.OrderBy(v => v.AsOfDate).ThenBy(v => v.Id);

    public static IOrderedEnumerable<ValuationSnapshot> OldestFirst(this IEnumerable<ValuationSnapshot> snapshots) =>
        snapshots.OrderBy(v => v.AsOfDate).ThenBy(v => v.Id);
}
