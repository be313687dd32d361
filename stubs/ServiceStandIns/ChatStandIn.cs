// Stand-in for a chat-model service, used because the AI providers (003_SellaNor/src/Services/Ai/AiProviders.cs)
// need a remote server that runs and tests here can't reach. It is not a model: its answer only states
// what it was asked and which context (system text) it was given.
//   POST /v1/chat/completions -> OpenAI response shape   (OpenAiCompatibleProvider, BaseUrl = this address)
//   POST /v1/messages         -> Anthropic response shape (ClaudeAiProvider, BaseUrl = this address)
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public static class ChatStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var body = await ReadBody(req);
            if (body is null) return Results.BadRequest(new { error = new { message = "JSON gövde bekleniyor." } });
            var messages = body["messages"]?.AsArray() ?? new JsonArray();
            string system = string.Join("\n", messages.Where(m => (string?)m?["role"] == "system").Select(m => Text(m?["content"])));
            string question = messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } u ? Text(u["content"]) : "";
            return Results.Ok(new
            {
                id = "chatcmpl-standin-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string?)body["model"] ?? "",
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = Answer(question, system) }, finish_reason = "stop" }
                }
            });
        });

        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            var body = await ReadBody(req);
            if (body is null)
                return Results.BadRequest(new { type = "error", error = new { type = "invalid_request_error", message = "JSON gövde bekleniyor." } });
            var messages = body["messages"]?.AsArray() ?? new JsonArray();
            string system = Text(body["system"]);
            string question = messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } u ? Text(u["content"]) : "";
            return Results.Ok(new
            {
                id = "msg_standin_" + Guid.NewGuid().ToString("N"),
                type = "message",
                role = "assistant",
                model = (string?)body["model"] ?? "",
                content = new[] { new { type = "text", text = Answer(question, system) } },
                stop_reason = "end_turn",
                stop_sequence = (string?)null
            });
        });
    }

    private static string Answer(string question, string system) =>
        "[Yerel deneme sunucusu — bir model değildir]\n" +
        "Soru: " + question + "\n" +
        (system.Length == 0 ? "Bağlam verilmedi." : "Verilen bağlam:\n" + system);

    private static async Task<JsonNode?> ReadBody(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>A message content is either a string or a list of parts; text parts are joined.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue(out string? s) => s ?? "",
        JsonArray a => string.Concat(a.Select(p => (string?)p?["text"] ?? "")),
        _ => ""
    };
}
