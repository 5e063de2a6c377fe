using System.Diagnostics;
using System.Text.Json;

namespace Agent.Tests.Harness;

/// <summary>
/// `Talritor.Agent --mcp-phone` started as Codex starts it for a thread (with the thread's
/// TALRITOR_CODEX_QUESTION_CONTEXT), and an MCP JSON-RPC client of it.
/// </summary>
public sealed class Mcp : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Process process;
    readonly Dictionary<long, TaskCompletionSource<JsonElement>> calls = [];
    long serial;

    public Mcp(Sandbox sandbox, string context)
    {
        sandbox.Environment["TALRITOR_CODEX_QUESTION_CONTEXT"] = context;
        process = sandbox.Start(Sandbox.AgentPath, "--mcp-phone");
        sandbox.Environment.Remove("TALRITOR_CODEX_QUESTION_CONTEXT");
        _ = process.StandardError.ReadToEndAsync();
        _ = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                var message = JsonDocument.Parse(line).RootElement.Clone();
                lock (calls) if (calls.Remove(message.GetProperty("id").GetInt64(), out var call)) call.SetResult(message);
            }
        });
    }

    /// <summary>The context Codex was given for the thread (the talritor_phone server in its config).</summary>
    public static string Context(Sandbox sandbox, string threadId) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.CodexHome, "threads", threadId + ".json"))).RootElement
            .GetProperty("config").GetProperty("mcp_servers.talritor_phone").GetProperty("env").GetProperty("TALRITOR_CODEX_QUESTION_CONTEXT").GetString()!;

    /// <summary>Sends one request and returns the whole reply (result or error).</summary>
    public async Task<JsonElement> Call(string method, object? parameters = null, int seconds = 60)
    {
        var id = Interlocked.Increment(ref serial);
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (calls) calls[id] = done;
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }, Json));
        await process.StandardInput.FlushAsync();
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>Calls a tool and returns its text and isError.</summary>
    public async Task<(string Text, bool IsError)> Tool(string name, object arguments, int seconds = 60)
    {
        var result = (await Call("tools/call", new { name, arguments }, seconds)).GetProperty("result");
        return (result.GetProperty("content")[0].GetProperty("text").GetString()!, result.GetProperty("isError").GetBoolean());
    }

    public void Dispose()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
        process.WaitForExit();
        process.Dispose();
    }
}
