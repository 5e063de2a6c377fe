using System.Text;
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class PhoneToolTests
{
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Matches an event whose item has the given type.
    /// </summary>
    static Func<JsonElement, bool> Item(string type) => p => p.GetProperty("item").GetProperty("type").GetString() == type;

    [Fact]
    public async Task PhoneToolRunsOnThePairedPhone()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        // Before a phone is paired, phone.tool is refused with the agent's message asking for
        // exactly one bound phone.
        Assert.Equal("请绑定一台手机；同时绑定多台手机时请先解除多余绑定。", await agent.Refused("phone.tool", new { operation = "list" }));
        await using var phone = await Phone.Pair(agent);

        var written = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("hello") });
        Assert.True(written.GetProperty("success").GetBoolean());
        // The write lands in the phone's folder, which the test reads directly.
        Assert.Equal("hello", File.ReadAllText(Path.Combine(phone.Folder, "notes.txt")));
        var read = await agent.Call("phone.tool", new { operation = "read", path = "notes.txt" });
        Assert.Equal(Base64("hello"), read.GetProperty("content_base64").GetString());
        // A sha256 that does not match the file's current hash makes the write fail instead of
        // overwriting.
        var stale = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("lost"), sha256 = "0" });
        Assert.False(stale.GetProperty("success").GetBoolean());
        // The hash returned by the read matches, so the write that carries it succeeds.
        var edited = await agent.Call("phone.tool", new { operation = "write", path = "notes.txt", content_base64 = Base64("edited"), sha256 = read.GetProperty("sha256").GetString() });
        Assert.True(edited.GetProperty("success").GetBoolean());

        // Codex asks for phone_tool as a tool call of its own.
        var thread = await agent.NewThread();
        await agent.Send(thread, """phone: {"operation":"shell","command":"cat notes.txt"}""");
        var call = (await agent.Event("item/completed", Item("dynamicToolCall"))).GetProperty("item");
        Assert.Equal("completed", call.GetProperty("status").GetString());
        // The shell output shows the edited content, so the command ran in the phone's folder.
        Assert.Contains("edited", call.GetProperty("contentItems")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task McpPhoneServesItsToolsThroughTheAgent()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox, pipe: true);
        await using var phone = await Phone.Pair(agent);
        var thread = await agent.NewThread();
        // This turn gives the thread a turn in progress, which collaborate reaches at the end.
        await agent.Send(thread, "wait: 60");
        using var mcp = new Mcp(sandbox, Mcp.Context(sandbox, thread));

        // The server echoes the requested protocol version and names itself talritor_phone.
        var initialized = (await mcp.Call("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "client", version = "1" } })).GetProperty("result");
        Assert.Equal(("2025-06-18", "talritor_phone"), (initialized.GetProperty("protocolVersion").GetString(), initialized.GetProperty("serverInfo").GetProperty("name").GetString()));
        Assert.Equal(JsonValueKind.Object, (await mcp.Call("ping")).GetProperty("result").ValueKind);
        var tools = (await mcp.Call("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray().Select(x => x.GetProperty("name").GetString());
        Assert.Equal(["phone_tool", "ask_user", "collaborate"], tools);
        // An unknown tool name comes back as a JSON-RPC error, not as a tool result with isError.
        Assert.Equal("Unknown tool.", (await mcp.Call("tools/call", new { name = "sms_send", arguments = new { } })).GetProperty("error").GetProperty("message").GetString());

        // Tool yields the result text and isError; the text is the assertion message, so a failure
        // shows it.
        var (text, isError) = await mcp.Tool("phone_tool", new { operation = "shell", command = "echo made > made.txt && ls" });
        Assert.False(isError, text);
        Assert.Contains("made.txt", JsonDocument.Parse(text).RootElement.GetProperty("stdout").GetString());
        // collaborate reaches collaboration.run with the thread's turn; no models are chosen here.
        Assert.Equal(("Select collaboration models for this conversation first.", true), await mcp.Tool("collaborate", new { jobs = new[] { new { role = "review", brief = "Check it." } } }));
    }

    static string Ask(string id) => "mcp ask_user: " + JsonSerializer.Serialize(new { questions = new[] { new { id, header = "Pick", question = "Which " + id + "?", options = new[] { new { label = "Red", description = "warm" } } } } });
    static Func<JsonElement, bool> Asked(string id) => q => q.GetProperty("params").GetProperty("questions")[0].GetProperty("id").GetString() == id;
    /// <summary>
    /// Picks out an approval whose elicitation metadata carries the given phone_tool operation.
    /// </summary>
    static Func<JsonElement, bool> Approval(string operation) => a => a.GetProperty("request").GetProperty("params").GetProperty("_meta").GetProperty("tool_params").GetProperty("operation").GetString() == operation;

    [Fact]
    public async Task CodexTurnsAskTheUserAndThePhoneThroughMcp()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox, pipe: true);
        await using var phone = await Phone.Pair(agent);
        var thread = await agent.NewThread();
        // One turn with four mcp lines run in order: two questions, then a list and a shell call
        // to phone_tool.
        var lines = string.Join("\n", Ask("colour"), Ask("size"), """mcp phone_tool: {"operation":"list"}""", """mcp phone_tool: {"operation":"shell","command":"touch refused"}""");
        await agent.Send(thread, lines);

        // ask_user reaches the local client and the phone; question.reply answers it, a skip ends the next.
        var colour = await agent.Notification("codex.question", Asked("colour"));
        // The phone receives the same question under the same requestId as the local client.
        Assert.Equal(colour.GetProperty("requestId").GetString(), (await phone.Message("codex.question")).GetProperty("requestId").GetString());
        await agent.Call("question.reply", new { requestId = colour.GetProperty("requestId").GetString(), answers = new { colour = new { answers = new[] { "Red" } } } });
        var size = await agent.Notification("codex.question", Asked("size"));
        // cancel skips the size question, which then returns empty answers.
        await agent.Call("question.reply", new { requestId = size.GetProperty("requestId").GetString(), cancel = true });

        // Each phone_tool call waits for the user's approval of Codex's elicitation.
        var list = await agent.Notification("codex.approval", Approval("list"));
        // Accepting lets list run; declining keeps shell from running, so the refused file is
        // never created.
        await agent.Call("approval.reply", new { requestId = list.GetProperty("requestId").GetString(), decision = "accept" });
        var shell = await agent.Notification("codex.approval", Approval("shell"));
        await agent.Call("approval.reply", new { requestId = shell.GetProperty("requestId").GetString(), decision = "decline" });
        var said = (await agent.Event("item/completed", Item("agentMessage"))).GetProperty("item").GetProperty("text").GetString()!.Split('\n');
        Assert.Equal("""ask_user returned: {"answers":{"colour":{"answers":["Red"]}}}""", said[0]);
        Assert.Equal("""ask_user returned: {"answers":{}}""", said[1]);
        Assert.StartsWith("phone_tool returned: {", said[2]);
        Assert.Equal("phone_tool declined", said[3]);
        Assert.False(File.Exists(Path.Combine(phone.Folder, "refused")));

        // The end of the turn ends a question still open.
        await agent.Send(thread, Ask("late"));
        var late = (await agent.Notification("codex.question", Asked("late"))).GetProperty("requestId").GetString();
        // Interrupting the turn resolves the open question and empties the question list.
        await agent.Rpc("turn/interrupt", new { threadId = thread });
        await agent.Notification("codex.question.resolved", r => r.GetProperty("requestId").GetString() == late);
        Assert.Equal(0, (await agent.Call("question.list")).GetArrayLength());
    }
}
