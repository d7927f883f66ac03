/*
 * Groups idea views with three decimal totals and reports whether any ideas exist.
 */
namespace TeldaRex.Application.Analytics;

public sealed record HarvestIdeasSummary(
    IReadOnlyList<HarvestIdeaView> Ideas,
    decimal TotalEstTaxSaved,
    decimal RealizedStcg,
    decimal TaxableLtcg
)
{
    /// <summary>
    /// Shared instance with no ideas and zero totals, so HasIdeas is false.
    /// </summary>
    public static readonly HarvestIdeasSummary Empty = new(
        Array.Empty<HarvestIdeaView>(),
        0m, 0m, 0m
    );

    public bool HasIdeas => Ideas.Count > 0;
}
