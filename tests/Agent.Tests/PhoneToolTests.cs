using System.Text;
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class PhoneToolTests
{
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    static bool Event(JsonElement e, string method, string itemType) =>
        e.GetProperty("method").GetString() == method && e.GetProperty("params").TryGetProperty("item", out var item) && item.GetProperty("type").GetString() == itemType;

    [Fact]
    public async Task PhoneToolRunsOnThePairedPhone()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        Assert.Equal("请绑定一台手机；同时绑定多台手机时请先解除多余绑定。", await agent.Refused("phone.tool", new { operation = "list" }));
        await using var phone = await Phone.Pair(agent);

        var written = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("hello") });
        Assert.True(written.GetProperty("success").GetBoolean());
        Assert.Equal("hello", File.ReadAllText(Path.Combine(phone.Folder, "notes.txt")));
        var read = await agent.Call("phone.tool", new { operation = "read", path = "notes.txt" });
        Assert.Equal(Base64("hello"), read.GetProperty("content_base64").GetString());
        var stale = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("lost"), sha256 = "0" });
        Assert.False(stale.GetProperty("success").GetBoolean());
        var edited = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("edited"), sha256 = read.GetProperty("sha256").GetString() });
        Assert.True(edited.GetProperty("success").GetBoolean());

        // Codex asks for phone_tool as a tool call of its own.
        var thread = (await agent.Call("codex.rpc", new { method = "thread/start", @params = new { } })).GetProperty("thread").GetProperty("id").GetString();
        await agent.Call("codex.rpc", new { method = "turn/start", @params = new { threadId = thread, text = """phone: {"operation":"shell","command":"cat notes.txt"}""" } });
        var call = (await agent.Notification("codex.event", e => Event(e, "item/completed", "dynamicToolCall"))).GetProperty("params").GetProperty("item");
        Assert.Equal("completed", call.GetProperty("status").GetString());
        Assert.Contains("edited", call.GetProperty("contentItems")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task McpPhoneServesItsToolsThroughTheAgent()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox, pipe: true);
        await using var phone = await Phone.Pair(agent);
        var thread = (await agent.Call("codex.rpc", new { method = "thread/start", @params = new { } })).GetProperty("thread").GetProperty("id").GetString()!;
        await agent.Call("codex.rpc", new { method = "turn/start", @params = new { threadId = thread, text = "wait: 60" } });
        using var mcp = new Mcp(sandbox, Mcp.Context(sandbox, thread));

        var initialized = (await mcp.Call("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "client", version = "1" } })).GetProperty("result");
        Assert.Equal(("2025-06-18", "talritor_phone"), (initialized.GetProperty("protocolVersion").GetString(), initialized.GetProperty("serverInfo").GetProperty("name").GetString()));
        Assert.Equal(JsonValueKind.Object, (await mcp.Call("ping")).GetProperty("result").ValueKind);
        var tools = (await mcp.Call("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray().Select(x => x.GetProperty("name").GetString());
        Assert.Equal(["phone_tool", "ask_user", "collaborate"], tools);
        Assert.Equal("Unknown tool.", (await mcp.Call("tools/call", new { name = "sms_send", arguments = new { } })).GetProperty("error").GetProperty("message").GetString());

        var (text, isError) = await mcp.Tool("phone_tool", new { operation = "shell", command = "echo made > made.txt && ls" });
        Assert.False(isError, text);
        Assert.Contains("made.txt", JsonDocument.Parse(text).RootElement.GetProperty("stdout").GetString());
        // collaborate reaches collaboration.run with the thread's turn; no models are chosen here.
        Assert.Equal(("Select collaboration models for this conversation first.", true), await mcp.Tool("collaborate", new { jobs = new[] { new { role = "review", brief = "Check it." } } }));
    }
}
