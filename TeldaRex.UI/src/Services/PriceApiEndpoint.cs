using TeldaRex.Application.Pricing;

namespace TeldaRex.App.Services;

/// <summary>
/// The price service's published addresses, chosen by the user's preference.
/// </summary>
public sealed class PriceApiEndpointProvider(AppPreferences prefs, PriceApiAddresses addresses) : IPriceApiEndpoint
{
    /// <summary>What the server is asked about — <see cref="PriceApiEnvironment.Local"/> folds into production.</summary>
    public PriceApiEnvironment Current
    {
        get
        {
            // Local is never reported as the chosen environment when production is deployed; it
            // folds into production.
            var chosen = prefs.PriceApiEnvironment;
            if (chosen == PriceApiEnvironment.Local)
                chosen = PriceApiEnvironment.Production;

            // Falls back to Local when the chosen deployed address is missing or still the
            // placeholder.
            return IsConfigured(chosen) ? chosen : PriceApiEnvironment.Local;
        }
    }

    public Uri BaseAddress => addresses.For(Current);

    public bool IsConfigured(PriceApiEnvironment environment) => addresses.IsConfigured(environment);
}

/// <summary>
/// The price service's three addresses: local, production and pre-production.
/// </summary>
public sealed class PriceApiAddresses
{
    private readonly Uri _local;
    private readonly string _production;
    private readonly string _preProduction;

    private const string Placeholder = "REPLACE_";

    public PriceApiAddresses(Uri local, string production, string preProduction)
    {
        _local = local;
        _production = production;
        _preProduction = preProduction;
    }

    /// <summary>
    /// An unconfigured environment resolves to the local address instead of throwing.
    /// </summary>
    public Uri For(PriceApiEnvironment environment) => environment switch
    {
        PriceApiEnvironment.Production when IsConfigured(environment) => Normalize(_production),
        PriceApiEnvironment.PreProduction when IsConfigured(environment) => Normalize(_preProduction),
        _ => _local,
    };

    /// <summary>Whether an environment has a deployed address in this build.</summary>
    public bool IsConfigured(PriceApiEnvironment environment) => environment switch
    {
        PriceApiEnvironment.Local => true,
        PriceApiEnvironment.Production => Usable(_production),
        PriceApiEnvironment.PreProduction => Usable(_preProduction),
        _ => false,
    };

    /// <summary>A real address — not the empty default or the publishing placeholder.</summary>
    private static bool Usable(string url) =>
        !string.IsNullOrWhiteSpace(url)
        && !url.Contains(Placeholder, StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(url, UriKind.Absolute, out _);

    /// <summary>
    /// Adds a trailing slash so relative request paths append to the base rather than replacing its
    /// last segment.
    /// </summary>
    private static Uri Normalize(string url) => new(url.EndsWith('/') ? url : url + "/");
}
