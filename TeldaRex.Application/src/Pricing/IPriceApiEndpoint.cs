namespace TeldaRex.Application.Pricing;

/// <summary>
/// Build-identity seam: tells the app which AMC/NAV/metals ledger
/// endpoint its own archive targets — never a setting, since the apps are separate
/// downloads and cloud price data can't cross the archive.
/// </summary>
public interface IPriceApiEndpoint
{
    /// <summary>The archive this build targets (Release). The shared client copies this to its request URLs; the Debug sibling is exactly this pair's SERVER address (localhost:8765).</summary>
    PriceApiEnvironment Current { get; }

    /// <summary>The shared client's base address — <c>PriceApiEndpointHandler</c> re-bases every request onto it verbatim (nothing host-specific rides here — the wire's named build boundaries are NONE now).</summary>
    Uri BaseAddress { get; }

    /// <summary>Metals.dev key present at server startup (never consulted per OS call). False on Linux (no host key by design); a follow-up gold/silver call then fails visibly with "API key not configured" instead of a silent cloud call through the spare env.</summary>
    bool IsConfigured(PriceApiEnvironment environment);
}
