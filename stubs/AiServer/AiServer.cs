// Stand-in for an OpenAI-compatible AI server: builds the app and maps the one path that TeldaRex.Infrastructure's
// ChatClientFactory (the OpenAI client) calls, POST {Endpoint}/chat/completions, in both forms:
// a whole chat.completion, or with "stream": true server-sent chat.completion.chunk events ending [DONE].
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldaRex.AiServer;

public static class AiServer
{
    /// <summary>AiOptions' default Local server endpoint is http://localhost:11434/v1; used when --urls is not given.</summary>
    public const string LocalAddress = "http://127.0.0.1:11434";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(LocalAddress);
        var app = builder.Build();

        // The client sends any key (or "not-required"); this local stand-in does not check it.
        app.MapPost("/v1/chat/completions", async (HttpContext http) =>
        {
            var request = await JsonNode.ParseAsync(http.Request.Body) as JsonObject
                ?? throw new BadHttpRequestException("The body is not a JSON object.");
            var model = (string?)request["model"] ?? "";
            var messages = (request["messages"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(m => new Replies.Message((string?)m["role"] ?? "", Replies.Text(m["content"]))).ToList();
            // A json_schema request is answered with an object of that schema; anything else is chat.
            var schema = request["response_format"]?["json_schema"]?["schema"] as JsonObject;
            var reply = schema is not null ? Replies.Empty(schema).ToJsonString() : Replies.Chat(messages);

            var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (request["stream"]?.GetValue<bool>() != true)
            {
                return Results.Json(new
                {
                    id, @object = "chat.completion", created, model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 },
                });
            }

            http.Response.ContentType = "text/event-stream";
            async Task Send(object delta, string? finish)
            {
                var chunk = new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta, finish_reason = finish } } };
                await http.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
                await http.Response.Body.FlushAsync();
            }
            // The reply goes out a few words at a time, so the client's streaming path is the one that runs.
            var words = reply.Split(' ');
            for (var i = 0; i < words.Length; i += 4)
                await Send(new { role = "assistant", content = (i > 0 ? " " : "") + string.Join(' ', words.Skip(i).Take(4)) }, null);
            await Send(new { }, "stop");
            await http.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });
        return app;
    }
}
