using TeldaRex.Contracts;

namespace TeldaRex.Application.Pricing;

/// <summary>
/// The metal-rate seam: the cached ledger persists a
/// <see cref="TeldaRex.Contracts.GoldRatesDto"/> / <see cref="TeldaRex.Contracts.SilverRatesDto"/>
/// exactly as received from /metals/gold|silver, so this client returns the raw contract DTO —
/// never a new domain seam type.
/// Build-specific because metals.dev's latest-rates request needs the server's API key (hosted
/// only); get-historical accepts anonymous calls and is the one endpoint the shared client uses.
/// </summary>
public interface IMetalRateClient
{
    /// <summary>Latest gold rates (server cache/DB, 24 h). Needs a server build carrying a metals API key.</summary>
    Task<GoldRatesDto?> GetGoldRatesAsync(CancellationToken ct = default);

    /// <summary>Latest silver rates (server cache/DB, 24 h). Needs a server build carrying a metals API key.</summary>
    Task<SilverRatesDto?> GetSilverRatesAsync(CancellationToken ct = default);
}
