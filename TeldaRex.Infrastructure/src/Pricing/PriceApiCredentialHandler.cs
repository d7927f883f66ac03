using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Pricing;

/// <summary>
/// Attaches the signed-in user's ID token to outgoing price requests sent over HTTPS or
/// to a loopback address, unless the request already carries an authorization header.
/// </summary>
public sealed class PriceApiCredentialHandler : DelegatingHandler
{
    private readonly IServiceProvider services;

    public PriceApiCredentialHandler(IServiceProvider services) => this.services = services;

    protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The token is only sent over HTTPS or to loopback, so it never travels in clear to
        // another host. A header set by the caller wins.
        if (request.Headers.Authorization == null
            && request.RequestUri is { } uri && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback)
            && await TokenAsync(cancellationToken) is { } token)
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        return await base.SendAsync(request, cancellationToken);
    }

    private async Task<string?> TokenAsync(CancellationToken ct)
    {
        // Resolved per request rather than injected, so the handler works when no identity service
        // is registered and then sends no token.
        var identity = services.GetService<ICloudIdentityService>();
        if (identity is null)
            return null;
        try
        {
            // A token failure sends the request unauthenticated; only cancellation propagates.
            return await identity.GetIdTokenAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
