using System.Text.Json;

namespace Agent.Tests.Harness;

/// <summary>codex.rpc calls and Codex events as a client of the agent sees them.</summary>
public static class Codex
{
    public static Task<JsonElement> Rpc(this AgentProcess agent, string method, object? parameters = null) =>
        agent.Call("codex.rpc", new { method, @params = parameters ?? new { } });

    public static async Task<string> NewThread(this AgentProcess agent) =>
        (await agent.Rpc("thread/start")).GetProperty("thread").GetProperty("id").GetString()!;

    /// <summary>Starts a turn and returns its id.</summary>
    public static async Task<string> Send(this AgentProcess agent, string threadId, string text, object? options = null)
    {
        var parameters = JsonSerializer.SerializeToElement(options ?? new { }).EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value);
        parameters["threadId"] = threadId;
        parameters["text"] = text;
        return (await agent.Rpc("turn/start", parameters)).GetProperty("turn").GetProperty("id").GetString()!;
    }

    /// <summary>Waits for the codex.event of a Codex notification whose params match.</summary>
    public static async Task<JsonElement> Event(this AgentProcess agent, string method, Func<JsonElement, bool> match, int seconds = 60) =>
        (await agent.Notification("codex.event", e => e.GetProperty("method").GetString() == method && match(e.GetProperty("params")), seconds)).GetProperty("params");

    /// <summary>Waits for the turn to complete; returns the completed turn.</summary>
    public static async Task<JsonElement> Completed(this AgentProcess agent, string turnId) =>
        (await agent.Event("turn/completed", p => p.GetProperty("turn").GetProperty("id").GetString() == turnId)).GetProperty("turn");

    /// <summary>A completed turn's reply text.</summary>
    public static string Reply(JsonElement turn) =>
        string.Join("\n", turn.GetProperty("items").EnumerateArray().Where(x => x.GetProperty("type").GetString() == "agentMessage").Select(x => x.GetProperty("text").GetString()));

    /// <summary>Logs in to Codex through codex.login and the browser; returns the first usage view it brings.</summary>
    public static async Task<JsonElement> LogIn(this AgentProcess agent)
    {
        await agent.Call("codex.login");
        return await agent.Notification("usage.updated", u => u.GetProperty("available").GetBoolean());
    }
}
