// Stand-in for the Codex app-server that the agent starts as `<codexPath> app-server --listen stdio://`:
// JSON-RPC lines on standard input and output. It keeps threads, turns and queued messages under
// $CODEX_HOME, runs turns whose reply is derived from the input (with the directives in Turns.cs),
// writes rollout lines under $CODEX_HOME/sessions, signs in a ChatGPT account through a loopback
// callback and answers account and usage reads from that account and the turns it ran.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CodexStandIn;

/// <summary>
/// Serves JSON-RPC over standard input and output once Main has checked for the app-server argument
/// and chosen a home folder from CODEX_HOME, or .codex under the user profile. Run reads one JSON
/// message per line: unparsable lines get a -32700 error with a null id, messages without a method
/// complete the matching pending call made by Request, messages without an id are dropped, and the
/// rest go through Handle to a result or a -32600 error. Any afterReply action runs only after a
/// successful reply has been written, and is cleared after every request. Send writes each line
/// under one lock. When input ends, waiting requests are cancelled and StopAll runs.
/// </summary>
sealed class RpcException(string message) : Exception(message);

static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "app-server")
        {
            Console.Error.WriteLine("usage: codex app-server --listen stdio://");
            return 2;
        }
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        var server = new Server(home);
        await server.Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
        return 0;
    }
}

/// <summary>The JSON-RPC connection: requests in, results, notifications and server requests out.</summary>
sealed partial class Server(string home)
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object output = new();
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> pending = new();
    StreamWriter writer = StreamWriter.Null;
    long serial;
    public string Home { get; } = home;
    public string Client { get; private set; } = "codex";
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public async Task Run(Stream input, Stream stdout)
    {
        writer = new StreamWriter(stdout, new UTF8Encoding(false)) { AutoFlush = true };
        using var reader = new StreamReader(input, new UTF8Encoding(false));
        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonObject message;
            try { message = JsonNode.Parse(line)!.AsObject(); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { Send(new JsonObject { ["id"] = null, ["error"] = Error(-32700, "Parse error") }); continue; }
            var method = message["method"]?.GetValue<string>();
            var id = message["id"];
            if (method is null)
            {
                // A response to one of this server's requests.
                if (id is JsonValue v && v.TryGetValue<long>(out var n) && pending.TryRemove(n, out var call))
                    call.TrySetResult(message["error"] is JsonObject e ? new JsonObject { ["error"] = e.DeepClone() } : message["result"]?.DeepClone());
                continue;
            }
            if (id is null) continue; // notifications such as "initialized"
            try
            {
                var result = Handle(method, message["params"] as JsonObject ?? []);
                Send(new JsonObject { ["id"] = id.DeepClone(), ["result"] = result });
                afterReply?.Invoke();
            }
            catch (Exception ex) { Send(new JsonObject { ["id"] = id.DeepClone(), ["error"] = Error(-32600, ex.Message) }); }
            afterReply = null;
        }
        foreach (var call in pending.Values) call.TrySetCanceled();
        StopAll();
    }

    static JsonObject Error(int code, string message) => new() { ["code"] = code, ["message"] = message };

    public void Send(JsonNode message)
    {
        var text = message.ToJsonString(Json);
        lock (output) writer.WriteLine(text);
    }

    public void Notify(string method, JsonObject parameters) => Send(new JsonObject { ["method"] = method, ["params"] = parameters });

    /// <summary>Sends a request to the client and waits for its result; an error answer throws.</summary>
    public async Task<JsonNode?> Request(string method, JsonObject parameters, CancellationToken cancel)
    {
        var id = Interlocked.Increment(ref serial);
        var done = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = done;
        try
        {
            Send(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters });
            var result = await done.Task.WaitAsync(cancel);
            if (result is JsonObject o && o["error"] is JsonObject e) throw new RpcException(e["message"]?.GetValue<string>() ?? "request failed");
            Notify("serverRequest/resolved", new JsonObject { ["threadId"] = parameters["threadId"]?.DeepClone(), ["requestId"] = id });
            return result;
        }
        finally { pending.TryRemove(id, out _); }
    }

    JsonNode Handle(string method, JsonObject p) => method switch
    {
        "initialize" => Initialize(p),
        "thread/start" => StartThread(p),
        "thread/resume" => ResumeThread(p),
        "thread/fork" => ForkThread(p),
        "thread/read" => ReadThread(p),
        "thread/list" => ListThreads(p),
        "thread/loaded/list" => new JsonObject { ["data"] = new JsonArray([.. LoadedIds().Select(x => (JsonNode)x)]) },
        "thread/turns/list" => ListTurns(p),
        "thread/items/list" => ListItems(p),
        "thread/name/set" => SetName(p),
        "thread/archive" => Archive(p, true),
        "thread/unarchive" => Archive(p, false),
        "thread/delete" => DeleteThread(p),
        "thread/queue/add" => QueueAdd(p),
        "thread/queue/list" => QueueList(p),
        "thread/queue/delete" => QueueDelete(p),
        "thread/queue/start" => QueueStart(p),
        "turn/start" => StartTurn(p),
        "turn/steer" => Steer(p),
        "turn/interrupt" => Interrupt(p),
        "model/list" => ListModels(),
        "account/login/start" => StartLogin(p),
        "account/read" => ReadAccount(),
        "account/rateLimits/read" => ReadRateLimits(),
        "account/usage/read" => ReadUsage(),
        _ => throw new RpcException("method not found: " + method)
    };

    JsonObject Initialize(JsonObject p)
    {
        Client = p["clientInfo"]?["name"]?.GetValue<string>() ?? Client;
        return new JsonObject { ["userAgent"] = Client + "/0.1 (codex stand-in)", ["codexHome"] = Home };
    }

    /// <summary>The models a turn may name; the first is the default.</summary>
    public static readonly (string Id, string Name, string[] Efforts)[] Models =
    [
        ("gpt-5.5", "GPT-5.5", ["low", "medium", "high", "xhigh"]),
        ("gpt-5.4", "GPT-5.4", ["low", "medium", "high", "xhigh"]),
        ("gpt-5.4-mini", "GPT-5.4 mini", ["low", "medium", "high"]),
        ("gpt-5.3-codex", "GPT-5.3 Codex", ["low", "medium", "high", "xhigh"]),
    ];

    static JsonObject ListModels() => new()
    {
        ["data"] = new JsonArray([.. Models.Select((m, i) => (JsonNode)new JsonObject
        {
            ["id"] = m.Id, ["model"] = m.Id, ["displayName"] = m.Name, ["description"] = m.Name, ["hidden"] = false,
            ["supportedReasoningEfforts"] = new JsonArray([.. m.Efforts.Select(e => (JsonNode)new JsonObject { ["reasoningEffort"] = e, ["description"] = e })]),
            ["defaultReasoningEffort"] = "medium", ["isDefault"] = i == 0
        })]),
        ["nextCursor"] = null
    };

    public static string Str(JsonNode? node, string name) => node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
