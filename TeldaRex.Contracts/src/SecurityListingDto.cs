namespace TeldaRex.Contracts;

/// <summary>One listing returned by a security search.</summary>
public sealed record SecurityListingDto(
    string Symbol,
    string Name,
    string Exchange,
    string Market,
    string Currency,
    string? Isin,
    bool IsEtf);
