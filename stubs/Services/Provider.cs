// Stands in for a model provider's HTTP API as ModelGateway calls it: chat completions
// (POST /v1/chat/completions, Authorization: Bearer <key>), messages (POST /v1/messages,
// x-api-key and anthropic-version) and the model catalog (GET /v1/models). The key is the one
// Services was started with. The answer quotes the last user message back, cut to the request's
// max tokens, with usage counted in words (a word stands for a token).
using System.Text.Json;

static class Provider
{
    public static string Key = "";
    static readonly string[] Models = ["stand-in-small", "stand-in-large"];

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", (HttpRequest request, JsonElement body) =>
        {
            if (Key == "" || request.Headers.Authorization != "Bearer " + Key) return Error(401, "invalid_api_key", "Incorrect API key provided.", false);
            // Like most OpenAI-compatible providers it reads max_tokens and ignores other fields.
            var limit = Number(body, "max_tokens") ?? 4096;
            if (Read(body, "", out var model, out var messages) is { } problem) return Error(400, "invalid_request_error", problem, false);
            var (prompt, text, output) = Reply(messages, limit);
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = output < Words(Quote(messages)) ? "length" : "stop" } },
                usage = new { prompt_tokens = prompt, completion_tokens = output, total_tokens = prompt + output }
            });
        });

        app.MapPost("/v1/messages", (HttpRequest request, JsonElement body) =>
        {
            if (Key == "" || request.Headers["x-api-key"] != Key) return Error(401, "authentication_error", "invalid x-api-key", true);
            if (string.IsNullOrEmpty(request.Headers["anthropic-version"])) return Error(400, "invalid_request_error", "anthropic-version header is required", true);
            if (Number(body, "max_tokens") is not { } limit) return Error(400, "invalid_request_error", "max_tokens: Field required", true);
            // Anthropic's API also accepts a system prompt given as an array of text blocks. Here
            // such a prompt reads as empty and adds no words to input_tokens.
            var system = Text(body, "system");
            if (Read(body, "system", out var model, out var messages) is { } problem) return Error(400, "invalid_request_error", problem, true);
            var (prompt, text, output) = Reply(messages, limit);
            return Results.Json(new
            {
                id = "msg_" + Guid.NewGuid().ToString("N"), type = "message", role = "assistant", model,
                content = new[] { new { type = "text", text } },
                stop_reason = output < Words(Quote(messages)) ? "max_tokens" : "end_turn",
                usage = new { input_tokens = prompt + Words(system), output_tokens = output }
            });
        });

        app.MapGet("/v1/models", (HttpRequest request) =>
            request.Headers.Authorization != "Bearer " + Key && request.Headers["x-api-key"] != Key || Key == ""
                ? Error(401, "authentication_error", "invalid api key", false)
                : Results.Json(new { @object = "list", data = Models.Select(id => new { id, @object = "model", type = "model", display_name = id }), has_more = false }));
    }

    /// <summary>Checks the model and the messages; a role named in refused may not appear among them.</summary>
    static string? Read(JsonElement body, string refused, out string model, out (string Role, string Content)[] messages)
    {
        model = Text(body, "model");
        messages = body.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(x => (Text(x, "role"), Text(x, "content"))).ToArray() : [];
        if (!Models.Contains(model)) return $"The model '{model}' does not exist.";
        // Each message's content must be a plain string here. Content sent as an array of parts,
        // which both the OpenAI and Anthropic APIs accept, reads as empty and fails as invalid
        // roles. Roles that OpenAI accepts, such as tool or developer, are refused here as well.
        if (messages.Length == 0 || messages.Any(x => x.Content == "" || x.Role is not ("system" or "user" or "assistant") || x.Role == refused)) return "messages: invalid roles.";
        return messages.Any(x => x.Role == "user") ? null : "messages: a user message is required.";
    }

    static string Quote((string Role, string Content)[] messages) => "You said: " + messages.Last(x => x.Role == "user").Content;

    static (long Prompt, string Text, long Output) Reply((string Role, string Content)[] messages, long limit)
    {
        var words = Quote(messages).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take((int)Math.Min(limit, int.MaxValue)).ToArray();
        return (messages.Sum(x => Words(x.Content)), string.Join(' ', words), words.Length);
    }

    static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    static string Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    static long? Number(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0 ? n : null;

    static IResult Error(int status, string type, string message, bool messagesShape) => messagesShape
        ? Results.Json(new { type = "error", error = new { type, message } }, statusCode: status)
        : Results.Json(new { error = new { message, type, code = type } }, statusCode: status);
}
