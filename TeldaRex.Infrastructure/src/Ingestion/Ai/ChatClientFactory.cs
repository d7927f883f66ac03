using Microsoft.Extensions.AI;
using System.ClientModel;
using OpenAI;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

public static class ChatClientFactory
{
    /// <summary>
    /// Builds a chat client from settings alone. Null when the user has not turned AI on or
    /// has not said where the model is.
    /// </summary>
    public static IChatClient? Create(AiOptions options)
    {
        // Only endpoint-backed modes get a client, so on-device and off both return null here.
        if (!options.UsesEndpoint) return null;
        if (string.IsNullOrWhiteSpace(options.Endpoint) || string.IsNullOrWhiteSpace(options.Model))
            return null;

        // Endpoint must be an absolute URI; a malformed one throws here instead of returning null.
        var client = new OpenAIClient(
            // Most local servers ignore the key but the SDK insists on sending one.
            new ApiKeyCredential(string.IsNullOrEmpty(options.ApiKey) ? "not-required" : options.ApiKey),
            new OpenAIClientOptions { Endpoint = new Uri(options.Endpoint!) });

        return client.GetChatClient(options.Model).AsIChatClient();
    }
}
