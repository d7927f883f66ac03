namespace TeldaRex.Contracts;

/// <summary>The Price API's order-trail answer: how many case digests it found.</summary>
public sealed record OrderTrailDto(int Total);
