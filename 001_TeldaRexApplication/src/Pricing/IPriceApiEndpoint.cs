namespace TeldaRex.Application.Pricing;

/// <summary>
/// Build-identity seam (assetprice.md §7.2): tells the app which AMC/NAV/metals ledger
/// endpoint its own archive targets — never a setting, since the apps are separate
/// downloads and cloud price data can't cross the archive (§7.1).
/// </summary>
public interface IPriceApiEndpoint
{
    /// <summary>The archive this build targets (Release, debug.md §2.1). The shared client copies this to its request URLs; the Debug sibling is exactly this pair's SERVER address (localhost:8765).</summary>
    PriceApiEnvironment Current { get; }

    /// <summary>The shared client's base address — the ledger provider's <c>ConfigureHttpClient</c> sets this verbatim (clean-architecture.md §8.7 Impl A; <c>Web.ApiClient.Paths</c> are root-anchored, so nothing host-specific rides here — the wire's named build boundaries are NONE now, clean-architecture.md §3.7).</summary>
    Uri BaseAddress { get; }

    /// <summary>Metals.dev key present at server startup (D-20 — never consulted per OS call). False on Linux (no host key by design — debug.md §2.4); a follow-up gold/silver call then fails visibly with "API key not configured" instead of a silent cloud call through the spare env.</summary>
    bool IsConfigured(PriceApiEnvironment environment);
}
