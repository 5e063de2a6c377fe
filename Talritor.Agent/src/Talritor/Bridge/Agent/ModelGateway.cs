/*
 * Relays chat requests and model-list requests to remote language-model providers over HTTPS,
 * using either a chat/completions protocol or a messages protocol. Each call first resolves a
 * connection from a built-in preset, or from a custom endpoint plus an environment-variable key.
 * It then authenticates the request for that protocol, sends it through one shared HttpClient,
 * reads the reply under a size cap and parses it with tolerant JSON field helpers. Run reads one
 * JSON request line from standard input and writes one JSON result or error object to standard
 * output. List and ValidateProfile reuse the same resolution for model catalogs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Talritor.Bridge.Agent;

internal static class ModelGateway
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches the status checks below and fails as a
    /// non-200 reply. The client timeout is disabled because each call sets its own cancellation
    /// deadline.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Each entry holds a provider id, its protocol, its endpoint and the environment variable that
    /// holds its key. A preset fixes both endpoint and protocol, and Resolve rejects attempts to
    /// override either.
    /// </summary>
    private static readonly Preset[] Presets =
    [
        new("openai", "completions", "https://api.openai.com/v1/chat/completions", "OPENAI_API_KEY"),
        new("claude", "messages", "https://api.anthropic.com/v1/messages", "ANTHROPIC_API_KEY"),
        new("qwen-beijing", "completions", "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions", "DASHSCOPE_API_KEY"),
        new("qwen-singapore", "completions", "https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions", "DASHSCOPE_API_KEY"),
        new("gemini", "completions", "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions", "GEMINI_API_KEY"),
        new("deepseek", "completions", "https://api.deepseek.com/chat/completions", "DEEPSEEK_API_KEY"),
        new("mistral", "completions", "https://api.mistral.ai/openai/v1/chat/completions", "MISTRAL_API_KEY"),
        new("grok", "completions", "https://api.x.ai/v1/chat/completions", "XAI_API_KEY")
    ];
    internal static Preset[] ProviderPresets => Presets;

    internal static async Task Run(bool list)
    {
        // List mode prints the preset table as JSON and does not read input.
        if (list) { Console.WriteLine(JsonSerializer.Serialize(Presets, Json)); return; }
        try
        {
            var input = await Console.In.ReadLineAsync() ?? "";
            // The limit counts characters of the single input line, not bytes.
            if (input.Length > 512 * 1024) throw new InvalidOperationException("Request is too large.");
            Console.WriteLine(JsonSerializer.Serialize(await Complete(JsonSerializer.Deserialize<Request>(input, Json) ?? throw new InvalidOperationException("Missing request.")), Json));
        }
        catch (Exception ex)
        {
            // A timeout surfaces as OperationCanceledException, which includes the task
            // cancellation raised by the 60-second deadline. InvalidOperationException messages
            // are composed in this class, so they pass through unchanged; other failures get a
            // generic text. The error object goes to stdout and the exit code is set to 1.
            var message = ex is OperationCanceledException ? "The provider request timed out."
                : ex is HttpRequestException ? "Could not connect to the provider."
                : ex is JsonException ? "Invalid request or provider response JSON."
                : ex is InvalidOperationException ? ex.Message : "Model gateway request failed.";
            Console.WriteLine(JsonSerializer.Serialize(new { message }, Json));
            Environment.ExitCode = 1;
        }
    }

    private static Connection Resolve(
        string? presetId,
        string? requestedProtocol,
        string? requestedEndpoint,
        string? keyEnvironment,
        bool requireKey = true,
        string? suppliedKey = null)
    {
        // A null presetId means a custom profile. A non-null id that matches no preset throws,
        // because the ?? binds only to the lookup branch.
        var preset = presetId is null ? null : Presets.SingleOrDefault(p => p.Id == presetId)
            ?? throw new InvalidOperationException("Unknown model provider preset.");
        if (preset is not null && (requestedEndpoint is not null || requestedProtocol is not null))
            throw new InvalidOperationException("Use a custom profile to specify an endpoint or protocol.");
        var protocol = preset?.Protocol ?? requestedProtocol;
        // The endpoint must be absolute HTTPS with no user info, query or fragment. For a preset,
        // the preset URL is the one checked.
        if ((protocol is not "messages" and not "completions") || !Uri.TryCreate(preset?.Endpoint ?? requestedEndpoint, UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0)
            throw new InvalidOperationException("Supply an HTTPS endpoint and a supported protocol.");
        var envName = keyEnvironment ?? preset?.KeyEnvironment;
        // The variable-name check is skipped when a key is supplied directly. Otherwise the name
        // must be 1 to 128 characters of ASCII letters, digits or underscore.
        if (suppliedKey is null && (string.IsNullOrWhiteSpace(envName) || envName.Length > 128 || !envName.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')))
            throw new InvalidOperationException("Invalid API key environment variable name.");
        // When no key is required and none is supplied, the key becomes empty and the environment
        // is never read.
        var key = suppliedKey ?? (requireKey ? Environment.GetEnvironmentVariable(envName!) : "") ?? "";
        if (requireKey && string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("API key is not configured.");
        return new(preset, endpoint, protocol, key);
    }
    private static void Authenticate(HttpRequestMessage message, Connection connection)
    {
        // The messages protocol sends x-api-key plus a fixed version header; every other protocol
        // uses Bearer authorization.
        if (connection.Protocol == "messages")
        {
            message.Headers.Add("x-api-key", connection.Key);
            message.Headers.Add("anthropic-version", "2023-06-01");
        }
        else message.Headers.Authorization = new("Bearer", connection.Key);
    }
    internal static async Task<ListedModel[]> List(string? presetId, string? protocol, string? endpoint, string? keyEnvironment, string? modelsEndpoint, string? suppliedKey = null)
    {
        var conn = Resolve(presetId, protocol, endpoint, keyEnvironment, suppliedKey: suppliedKey);
        var uri = CatalogUri(conn, modelsEndpoint);
        return await List(conn, uri);
    }
    /// <summary>
    /// Checks a profile without needing a key. requireKey is false, and storedKey passes an empty
    /// supplied key so the variable-name check is skipped as well. Any invalid part throws, and no
    /// request is sent.
    /// </summary>
    internal static void ValidateProfile(string? preset, string? protocol, string? endpoint, string? keyEnvironment, string? modelsEndpoint, bool storedKey = false)
        => CatalogUri(Resolve(preset, protocol, endpoint, keyEnvironment, false, storedKey ? "" : null), modelsEndpoint);

    private static Uri CatalogUri(Connection conn, string? modelsEndpoint)
    {
        var suffix = conn.Protocol == "messages" ? "/messages" : "/chat/completions";
        var derived = conn.Preset?.Id == "mistral" ? "https://api.mistral.ai/v1/models"
            : conn.Endpoint.AbsolutePath.EndsWith(suffix, StringComparison.Ordinal)
                ? $"{conn.Endpoint.GetLeftPart(UriPartial.Authority)}{conn.Endpoint.AbsolutePath[..^suffix.Length]}/models"
                : "";
        // The authority comparison covers scheme, host and port, so the catalog must share the
        // chat endpoint's HTTPS origin.
        if (!Uri.TryCreate(modelsEndpoint ?? derived, UriKind.Absolute, out var uri)
            || uri.GetLeftPart(UriPartial.Authority) != conn.Endpoint.GetLeftPart(UriPartial.Authority) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("Set a model list endpoint on the same HTTPS origin.");
        return uri;
    }
    private static async Task<ListedModel[]> List(Connection conn, Uri uri)
    {
        // A single 12-second deadline covers all pages together, not each page.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        var models = new Dictionary<string, ListedModel>(StringComparer.Ordinal);
        string? after = null;
        var returned = 0; var supported = 0;
        // Follows pages through has_more and last_id, sending the cursor as an after_id query, for
        // at most 15 requests.
        for (var page = 0; page < 15; page++)
        {
            var pageUri = after is null ? uri : new UriBuilder(uri) { Query = $"after_id={Uri.EscapeDataString(after)}" }.Uri;
            using var message = new HttpRequestMessage(HttpMethod.Get, pageUri);
            ModelGateway.Authenticate(message, conn);
            using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException($"Model list returned HTTP {(int)response.StatusCode}.");
            using var doc = await ReadResponse(response, cancellation.Token);
            var root = doc.RootElement;
            // Accepts either a bare array or an object carrying a data array.
            var data = root.ValueKind == JsonValueKind.Array ? root : Field(root, "data");
            if (data.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("Invalid model list response.");
            foreach (var item in data.EnumerateArray())
            {
                // returned counts every entry, while supported counts only entries with a usable
                // id. Together they choose the error text when no model is kept.
                returned++;
                var id = item.ValueKind == JsonValueKind.String ? item.GetString() : StringField(item, "id");
                if (id is not { Length: > 0 and <= 128 } || id.Any(char.IsControl)) continue;
                supported++;
                // Entries explicitly marked completion_chat false are dropped; an entry with no
                // such flag is kept.
                if (Field(Field(item, "capabilities"), "completion_chat").ValueKind == JsonValueKind.False) continue;
                var name = StringField(item, "display_name");
                // TryAdd keeps the first entry when an id repeats across pages. The display name
                // falls back to the id when it is missing or longer than 128 characters.
                models.TryAdd(id, new(id, name is { Length: > 0 and <= 128 } ? name : id));
            }
            if (Field(root, "has_more").ValueKind != JsonValueKind.True)
            {
                if (models.Count == 0)
                    throw new InvalidOperationException(
                        returned == 0 ? "模型列表接口返回空目录。请核对 API Key 的分组、权限及模型列表端点。"
                        : supported == 0 ? "模型列表接口返回了数据，但没有可识别的模型 ID。请核对模型列表端点。"
                        : "该目录没有标记为可用的聊天模型。");
                return [.. models.Values];
            }
            var next = StringField(root, "last_id");
            // A missing cursor, or one equal to the previous cursor, would repeat the same page,
            // so either case throws.
            if (string.IsNullOrEmpty(next) || next == after) throw new InvalidOperationException("Invalid model list cursor.");
            after = next;
        }
        throw new InvalidOperationException("Model list exceeded the pagination limit.");
    }

    internal static async Task<object> Complete(Request request, string? suppliedKey = null, CancellationToken cancellation = default)
    {
        var conn = Resolve(request.Preset, request.Protocol, request.Endpoint, request.KeyEnvironment, suppliedKey: suppliedKey);
        // Requires a model of 1 to 128 characters, MaxTokens from 1 to 8192, and 1 to 100
        // messages. Each message needs a known role and non-blank content, and at least one must
        // be a user message.
        if (string.IsNullOrWhiteSpace(request.Model) || request.Model.Length > 128 || request.MaxTokens is < 1 or > 8192
            || request.Messages is not { Length: > 0 and <= 100 } || request.Messages.Any(m => m is null || m.Role is not "system" and not "user" and not "assistant" || string.IsNullOrWhiteSpace(m.Content))
            || !request.Messages.Any(m => m.Role == "user"))
            throw new InvalidOperationException("Supply a model and valid text messages (including a user message).");
        using var message = new HttpRequestMessage(HttpMethod.Post, conn.Endpoint);
        Authenticate(message, conn);
        var anthropic = conn.Protocol == "messages";
        var body = new Dictionary<string, object?> { ["model"] = request.Model };
        if (anthropic)
        {
            // The messages protocol carries system text in a separate field, so all system
            // messages must come first; for example, the order system, user, system throws. The
            // system texts are joined with blank lines.
            if (request.Messages.SkipWhile(m => m.Role == "system").Any(m => m.Role == "system")) throw new InvalidOperationException("Messages requires system instructions before the chat messages.");
            body["messages"] = request.Messages.Where(m => m.Role != "system").ToArray();
            var system = string.Join("\n\n", request.Messages.Where(m => m.Role == "system").Select(m => m.Content));
            if (system.Length > 0) body["system"] = system;
            body["max_tokens"] = request.MaxTokens;
        } else { body["messages"] = request.Messages; body[conn.Preset?.Id == "openai" ? "max_completion_tokens" : "max_tokens"] = request.MaxTokens; }
        message.Content = JsonContent.Create(body, options: Json);
        // The linked source ends the call after 60 seconds or as soon as the caller cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException($"Provider returned HTTP {(int)response.StatusCode}.");
        using var doc = await ReadResponse(response, timeout.Token);
        var root = doc.RootElement;
        var content = anthropic ? Field(root, "content") : FirstCompletion(root);
        // Content may be a plain string or an array of parts. Only parts whose type is text are
        // concatenated.
        var text = content.ValueKind switch { JsonValueKind.String => content.GetString() ?? "", JsonValueKind.Array => string.Concat(content.EnumerateArray().Where(
            part => StringField(part, "type") == "text").Select(part => StringField(part, "text"))), _ => "" };
        if (text.Length == 0) throw new InvalidOperationException("Provider returned no text.");
        var usage = Field(root, "usage");
        // The model falls back to the requested one. Token counts are null when they are absent or
        // negative.
        return new { model = StringField(root, "model") ?? request.Model, text,
            usage = new { inputTokens = Count(usage, anthropic ? "input_tokens" : "prompt_tokens"),
                outputTokens = Count(usage, anthropic ? "output_tokens" : "completion_tokens") } };
    }
    /// <summary>
    /// Buffers the whole body in 8 KB chunks and rejects it once it exceeds 2 MiB, before any
    /// parsing. Because callers use ResponseHeadersRead, the body stays unread until this method
    /// runs.
    /// </summary>
    private static async Task<JsonDocument> ReadResponse(HttpResponseMessage response, CancellationToken cancellation)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0)
        {
            if (buffer.Length + read > 2 * 1024 * 1024) throw new InvalidOperationException("Provider response is too large.");
            buffer.Write(chunk, 0, read);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }
    private static JsonElement FirstCompletion(JsonElement root)
    {
        var choices = Field(root, "choices");
        // Returns choices[0].message.content, or an undefined default element when there are no
        // choices.
        return choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0 ? default : Field(Field(choices[0], "message"), "content");
    }
    /// <summary>
    /// Returns a default element when the parent is not an object or lacks the name, so lookups can
    /// be chained without null checks.
    /// </summary>
    private static JsonElement Field(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) ? value : default;
    private static string? StringField(JsonElement parent, string name)
        => Field(parent, name).ValueKind == JsonValueKind.String ? Field(parent, name).GetString() : null;
    private static long? Count(JsonElement parent, string name)
        => Field(parent, name).ValueKind == JsonValueKind.Number && Field(parent, name).TryGetInt64(out var value) && value >= 0 ? value : null;
    internal sealed record Preset(string Id, string Protocol, string Endpoint, string KeyEnvironment);
    /// <summary>
    /// MaxTokens defaults to 1024 when the JSON omits it.
    /// </summary>
    internal sealed record Request(string? Preset, string? Protocol, string? Endpoint, string? KeyEnvironment, string Model, ChatMessage[] Messages, int MaxTokens = 1024);
    internal sealed record ChatMessage(string Role, string Content);
    private sealed record Connection(Preset? Preset, Uri Endpoint, string Protocol, string Key);
    internal sealed record ListedModel(string Id, string Name);
}
