/*
 * Runs an MCP tool server that reads and writes newline-delimited JSON-RPC on standard input and
 * output and offers three tools. Run reads each request and starts a Respond task for it, with at
 * most 16 in flight. Respond answers protocol methods itself and sends tool calls through Call,
 * which opens a per-user named pipe to the local agent, sends one request and waits for the
 * matching reply. All replies go through Write, whose semaphore stops concurrent responses from
 * interleaving on stdout.
 */
using System.Text.Json;
using System.IO.Pipes;
using System.Text;
namespace Talritor.Bridge.Agent;

public static class McpPhone
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly SemaphoreSlim Output = new(1, 1);
    /// <summary>
    /// Builds a new descriptor on each access; the schema requires only operation and leaves every
    /// other field optional.
    /// </summary>
    public static object Tool => new
    {
        name = "phone_tool", description = "List, read, write or run commands on the paired Android phone. Phone must be online and unlocked. Each operation needs confirmation unless the phone user has authorized Root operations for this conversation. File writes require the expected SHA-256 or missing for a new file.",
        inputSchema = new { type = "object", properties = new Dictionary<string, object>{["operation"] = new { type = "string", @enum = new[]{"list","read","write","shell"}}, ["path"] = new {type="string"}, ["content_base64"] = new{type="string"}, ["sha256"] = new{type="string"}, ["command"]=new{type="string"}, ["confirmed"]=new{type="boolean"}}, required=new[]{"operation"}, additionalProperties=false }
    };
    public static object AskTool => new
    {
        name="ask_user",
        description="Ask the user a clarification or choice in AicgLinks. Renders independent option and text fields. Does not access the phone. Waits for the user's structured answer or explicit skip.",
        annotations=new{readOnlyHint=true,destructiveHint=false,openWorldHint=false},
        inputSchema=JsonSerializer.Deserialize<JsonElement>("""{"type":"object","properties":{"questions":{"type":"array","minItems":1,"maxItems":8,"items":{"type":"object","properties":{"id":{"type":"string"},"header":{"type":"string"},"question":{"type":"string"},"isSecret":{"type":"boolean"},"options":{"type":"array","maxItems":16,"items":{"type":"object","properties":{"label":{"type":"string"},"description":{"type":"string"}},"required":["label","description"],"additionalProperties":false}}},"required":["id","header","question","options"],"additionalProperties":false}}},"required":["questions"],"additionalProperties":false}""")
    };
    public static object CollaborateTool => new
    {
        name="collaborate", description="Exchange user-confirmed text with selected models. Antigravity can answer, ask a follow-up question, or lead by assigning work to Codex when the user requests it. Reuse the same role for a follow-up in this turn.",
        inputSchema=JsonSerializer.Deserialize<JsonElement>("""{"type":"object","properties":{"jobs":{"type":"array","minItems":1,"maxItems":5,"items":{"type":"object","properties":{"role":{"enum":["research","frontend","backend","testing","review","writing"]},"brief":{"type":"string","maxLength":6000}},"required":["role","brief"],"additionalProperties":false}}},"required":["jobs"],"additionalProperties":false}""")
    };
    public static async Task Run()
    {
        var work = new List<Task>();
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // A line over 1 MiB ends the read loop, so no further requests are taken and Run only
            // waits for the responses already started.
            if (line.Length > 1_048_576) break;
            try
            {
                var document = JsonSerializer.Deserialize<JsonElement>(line, Json);
                // Messages without an id are JSON-RPC notifications and get no reply.
                if (!document.TryGetProperty("id", out var id)) continue;
                work.RemoveAll(x => x.IsCompleted);
                // Finished tasks are removed first so only live ones count; at 16 unfinished
                // responses the request is dropped without a reply.
                if (work.Count >= 16) continue;
                work.Add(Respond(document));
            }
            catch (JsonException) { await Write(new { jsonrpc = "2.0", id = (object?)null, error = new { code = -32700, message = "Invalid JSON in MCP request." } }); }
        }
        // Waits for outstanding responses after input ends, so their replies are written before
        // Run returns.
        await Task.WhenAll(work);
    }
    private static async Task Respond(JsonElement request)
    {
        // A missing method, or missing params on initialize or tools/call, throws here and is
        // reported by the outer catch as error -32602 with the exception message.
        var id = request.GetProperty("id");
        try
        {
            var method = request.GetProperty("method").GetString();
            object value;
            switch (method)
            {
                case "initialize":
                    var requestedVersion = request.GetProperty("params").GetProperty("protocolVersion").GetString();
                    // A supported requested version is echoed back; any other version, for example
                    // 2024-10-07, is answered with 2025-03-26.
                    var version = requestedVersion is "2024-11-05" or "2025-03-26" or "2025-06-18"
                        ? requestedVersion! : "2025-03-26";
                    value = new { protocolVersion = version,
                        capabilities = new { tools = new { } }, serverInfo = new { name = "talritor_phone", version = "0.1.17" } };
                    break;
                case "ping": value = new { }; break;
                case "tools/list": value = new { tools = new object[] { Tool, AskTool, CollaborateTool } }; break;
                case "tools/call":
                    var p = request.GetProperty("params");
                    var tool = p.GetProperty("name").GetString();
                    // An unknown tool throws outside the inner try, so it becomes a JSON-RPC error
                    // rather than a tool result.
                    if (tool is not ("phone_tool" or "ask_user" or "collaborate")) throw new InvalidOperationException("Unknown tool.");
                    try {
                        var arguments = p.GetProperty("arguments");
                        // Adds a context string from TALRITOR_CODEX_QUESTION_CONTEXT, empty when
                        // that variable is unset; ask_user sends only its questions array, while
                        // the other tools nest the whole arguments object.
                        if (tool == "ask_user") arguments = JsonSerializer.SerializeToElement(new {
                            context = Environment.GetEnvironmentVariable("TALRITOR_CODEX_QUESTION_CONTEXT") ?? "",
                            questions = arguments.GetProperty("questions")});
                        else arguments = JsonSerializer.SerializeToElement(new {
                            context = Environment.GetEnvironmentVariable("TALRITOR_CODEX_QUESTION_CONTEXT") ?? "",
                            arguments});
                        // The last argument is the reply timeout in seconds: 1910 for collaborate,
                        // 1805 for ask_user and 190 for phone_tool.
                        var result = await Call(arguments, tool == "ask_user" ? "question.ask" : tool == "collaborate" ? "collaboration.run" : "phone.tool",
                            tool == "collaborate" ? 1910 : tool == "ask_user" ? 1805 : 190);
                        // The agent's result is passed on as raw JSON text; isError is set only
                        // when the result has a success field that is false, and a success that is
                        // not a boolean throws into the catch below.
                        value = new { content = new[] { new { type = "text", text = result.GetRawText() } }, isError = result.TryGetProperty("success", out var ok) && !ok.GetBoolean() };
                    } catch (Exception ex) { value = new { content = new[] { new { type = "text", text = ex.Message } }, isError = true }; }
                    break;
                default:
                    // Unknown methods answer -32601 and return early, so the shared result write
                    // below is skipped.
                    await Write(new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Method not found" } });
                    return;
            }
            await Write(new { jsonrpc = "2.0", id, result = value });
        }
        catch (Exception ex) { await Write(new { jsonrpc = "2.0", id, error = new { code = -32602, message = ex.Message } }); }
    }
    private static async Task<JsonElement> Call(JsonElement arguments, string method, int seconds)
    {
        // The pipe name includes the user name, and CurrentUserOnly accepts only a server owned by
        // the same user; ConnectAsync throws TimeoutException after 5000 ms.
        using var pipe = new NamedPipeClientStream(".", "TalritorCodexBridge." + Environment.UserName,
            PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        // Both wrappers leave the pipe open, so only the using on pipe disposes it; AutoFlush
        // sends the request line without an explicit flush.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new { id = 1, method, @params = arguments }, Json));
        // The timeout counts from after the request is sent; when it expires ReadLineAsync throws,
        // and Respond turns that into an error tool result.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        string? line;
        while ((line = await reader.ReadLineAsync(timeout.Token)) != null)
        {
            var document = JsonSerializer.Deserialize<JsonElement>(line, Json);
            // Each call sends id 1 on its own connection, so lines without a numeric id of 1 are
            // skipped.
            if (!document.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number || id.GetInt32() != 1) continue;
            if (document.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetProperty("message").GetString());
            return document.GetProperty("result").Clone();
        }
        // Reaching end of stream before a matching reply means the agent closed the pipe.
        throw new IOException("Agent connection closed.");
    }
    private static async Task Write(object value)
    {
        await Output.WaitAsync();
        try { await Console.Out.WriteLineAsync(JsonSerializer.Serialize(value, Json)); await Console.Out.FlushAsync(); }
        finally { Output.Release(); }
    }
}
