/*
 * Immutable record of a query's results, with provider, cached flag and timestamp.
 */
namespace TeldaRex.Contracts;

public sealed record WebSearchDto(
    string Query,
    string Provider,
    IReadOnlyList<WebResultDto> Results,
    bool Cached,
    DateTimeOffset AsOf);
