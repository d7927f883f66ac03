using TeldaRex.Application.Pricing;

namespace TeldaRex.Infrastructure.Pricing;

/// <summary>
/// Points every outgoing price call at the currently configured endpoint. The endpoint is
/// a runtime setting while the <see cref="HttpClient"/> is a long-lived DI singleton, so
/// the base address cannot be fixed at registration: each request is re-based here, and a
/// change applies from the next fetch instead of needing a restart. Only the base is
/// replaced; the relative path the client application built stays untouched.
/// </summary>
public sealed class PriceApiEndpointHandler : DelegatingHandler
{
    private readonly IPriceApiEndpoint endpoint;

    public PriceApiEndpointHandler(IPriceApiEndpoint endpoint) => this.endpoint = endpoint;

    protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri)
        {
            // The leading slash is trimmed because a rooted relative path would drop any path
            // segment of the base address. The base needs a trailing slash for its last segment to
            // be kept.
            request.RequestUri = new Uri(
                endpoint.BaseAddress, uri.PathAndQuery.TrimStart('/'));
        }

        return base.SendAsync(request, cancellationToken);
    }
}
