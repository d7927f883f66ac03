namespace TeldaRex.Application.Pricing;

/// <summary>Which price API deployment a build targets.</summary>
public enum PriceApiEnvironment
{
    /// <summary>
    /// Production, PreProduction and Local are deployments fixed per build, never a user setting.
    /// </summary>
    Production,
    PreProduction,
    Local,
}
