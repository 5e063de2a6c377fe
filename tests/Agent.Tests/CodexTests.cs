using System.Text.Json;
using System.Text.Json.Nodes;
using Talritor.Bridge;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class CodexTests
{
    static string Id(JsonElement e) => e.GetProperty("thread").GetProperty("id").GetString()!;
    static string[] Ids(JsonElement list) => [.. list.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("id").GetString()!)];

    [Fact]
    public async Task ConversationsAreStartedNamedListedPinnedArchivedForkedResumedAndDeleted()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var plans = await agent.NewThread();
        var other = await agent.NewThread();
        await agent.Rpc("thread/name/set", new { threadId = plans, name = " Plans " });
        await agent.Completed(await agent.Send(other, "hello"));
        Assert.Equal("置顶选项无效。", await agent.Refused("codex.rpc", new { method = "connect/thread/pin", @params = new { threadId = plans, pinned = "true" } }));
        await agent.Rpc("connect/thread/pin", new { threadId = plans, pinned = true });
        await agent.Notification("conversation.order", o => o.GetProperty("threadId").GetString() == plans && o.GetProperty("connectPinned").GetBoolean());
        var list = await agent.Rpc("thread/list");
        Assert.Equal([plans, other], Ids(list));
        Assert.Equal("Plans", list.GetProperty("data")[0].GetProperty("name").GetString());
        Assert.Equal("hello", list.GetProperty("data")[1].GetProperty("preview").GetString());

        await agent.Rpc("thread/archive", new { threadId = other });
        Assert.Equal([plans], Ids(await agent.Rpc("thread/list")));
        Assert.Equal([other], Ids(await agent.Rpc("thread/list", new { archived = true })));
        await agent.Rpc("thread/unarchive", new { threadId = other });
        var fork = await agent.Rpc("thread/fork", new { threadId = other });
        Assert.Equal(other, fork.GetProperty("thread").GetProperty("forkedFromId").GetString());
        var read = await agent.Rpc("thread/read", new { threadId = Id(fork), includeTurns = true });
        Assert.Equal("echo: hello", Codex.Reply(read.GetProperty("thread").GetProperty("turns")[0]));
        await agent.Rpc("thread/delete", new { threadId = other });
        Assert.DoesNotContain(other, Ids(await agent.Rpc("thread/list")));
        Assert.Contains((await agent.Rpc("model/list")).GetProperty("data").EnumerateArray(), m => m.GetProperty("id").GetString() == "gpt-5.4-mini");

        // A conversation that a Codex in a terminal holds open cannot be resumed here until it lets go.
        using var terminal = sandbox.Start(Services.CodexPath, "app-server");
        await terminal.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { id = 1, method = "thread/start", @params = new { cwd = sandbox.Workspace } }));
        JsonElement answer;
        do answer = JsonDocument.Parse(await terminal.StandardOutput.ReadLineAsync() ?? "").RootElement; while (!answer.TryGetProperty("id", out _));
        var held = Id(answer.GetProperty("result"));
        Assert.StartsWith("此会话正由其他 Codex 进程使用", await agent.Refused("codex.rpc", new { method = "thread/resume", @params = new { threadId = held } }));
        terminal.StandardInput.Close();
        await terminal.WaitForExitAsync();
        Assert.Equal(held, Id(await agent.Rpc("thread/resume", new { threadId = held })));
    }

    [Fact]
    public async Task MessagesAreSentSteeredInterruptedAndQueued()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var thread = await agent.NewThread();
        Assert.Equal("回复已经结束，请重新发送，或选择加入待阅。", await agent.Refused("codex.rpc", new { method = "turn/steer", @params = new { threadId = thread, text = "more" } }));
        var turn = await agent.Send(thread, "wait: 1\nhello", new { model = "gpt-5.4-mini", effort = "high" });
        Assert.Equal(turn, (await agent.Rpc("connect/turn/state", new { threadId = thread })).GetProperty("turnId").GetString());
        await agent.Rpc("turn/steer", new { threadId = thread, text = "and more" });
        await agent.Rpc("thread/queue/add", new { threadId = thread, text = "queued", clientUserMessageId = "m1" });
        Assert.Equal(["m1"], Ids(await agent.Rpc("thread/queue/list", new { threadId = thread })));
        var done = await agent.Completed(turn);
        Assert.Equal("waited 1 s\necho: hello\necho: and more", Codex.Reply(done));
        Assert.Equal(("gpt-5.4-mini", "high"), (done.GetProperty("model").GetString(), done.GetProperty("effort").GetString()));
        var queued = await agent.Event("turn/started", p => p.GetProperty("threadId").GetString() == thread && p.GetProperty("turn").GetProperty("id").GetString() != turn);
        Assert.Equal("echo: queued", Codex.Reply(await agent.Completed(queued.GetProperty("turn").GetProperty("id").GetString()!)));

        turn = await agent.Send(thread, "wait: 60");
        await agent.Rpc("turn/interrupt", new { threadId = thread });
        Assert.Equal("interrupted", (await agent.Completed(turn)).GetProperty("status").GetString());
        Assert.Equal("", (await agent.Rpc("connect/turn/state", new { threadId = thread })).GetProperty("turnId").GetString());

        await agent.Rpc("thread/queue/add", new { threadId = thread, text = "first", clientUserMessageId = "m2" });
        await agent.Rpc("thread/queue/add", new { threadId = thread, text = "second", clientUserMessageId = "m3" });
        await agent.Rpc("thread/queue/delete", new { threadId = thread, messageId = "m2" });
        turn = (await agent.Rpc("thread/queue/start", new { threadId = thread })).GetProperty("turn").GetProperty("id").GetString()!;
        Assert.Equal("echo: second", Codex.Reply(await agent.Completed(turn)));
        Assert.Equal(4, (await agent.Rpc("thread/turns/list", new { threadId = thread })).GetProperty("data").GetArrayLength());
        var items = (await agent.Rpc("thread/items/list", new { threadId = thread, turnId = turn })).GetProperty("data");
        Assert.Equal(["userMessage", "agentMessage"], items.EnumerateArray().Select(x => x.GetProperty("type").GetString()));
    }

    [Fact]
    public async Task CommandAndFileApprovalsAreAcceptedOrDeclined()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var turn = await agent.Send(await agent.NewThread(), "run: echo approved\nrun: echo declined\nedit: notes/plan.txt step one");
        foreach (var (command, decision) in new[] { ("echo approved", "accept"), ("echo declined", "decline"), ("", "accept") })
        {
            var prompt = await agent.Notification("codex.approval", a => a.GetProperty("request").GetProperty("params").TryGetProperty("command", out var c) ? c.GetString() == command : command == "");
            var id = prompt.GetProperty("requestId").GetString();
            Assert.Contains((await agent.Call("approval.list")).EnumerateArray(), a => a.GetProperty("requestId").GetString() == id);
            Assert.False((await agent.Call("approval.reply", new { requestId = id, decision })).TryGetProperty("expired", out _));
        }
        Assert.Equal("ran echo approved (exit 0):\napproved\ncommand declined: echo declined\nwrote notes/plan.txt (9 bytes)", Codex.Reply(await agent.Completed(turn)));
        Assert.Equal("step one\n", File.ReadAllText(Path.Combine(sandbox.Workspace, "notes", "plan.txt")));
        Assert.Empty((await agent.Call("approval.list")).EnumerateArray());
    }

    [Fact]
    public async Task CodexQuestionsAreAnsweredOrSkipped()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var turn = await agent.Send(await agent.NewThread(), "ask: Which color?|Red|Blue\nask: Ship it?");
        foreach (var (question, answers) in new[] { ("Which color?", (object)new { q1 = new { answers = new[] { "Blue" } } }), ("Ship it?", new { }) })
        {
            var prompt = await agent.Notification("codex.question", q => q.GetProperty("params").GetProperty("questions")[0].GetProperty("question").GetString() == question);
            var id = prompt.GetProperty("requestId").GetString();
            Assert.Contains((await agent.Call("question.list")).EnumerateArray(), q => q.GetProperty("requestId").GetString() == id);
            await agent.Call("question.reply", new { requestId = id, answers, cancel = question == "Ship it?" });
        }
        Assert.Equal("answer: Blue\nquestion skipped: Ship it?", Codex.Reply(await agent.Completed(turn)));
    }

    [Fact]
    public async Task CodexLoginCompletesInTheBrowser()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var usage = await agent.LogIn();
        Assert.Equal(Environment.UserName.ToLowerInvariant() + "@example.com", usage.GetProperty("snapshot").GetProperty("email").GetString());
    }

    [Fact]
    public async Task UnknownApprovalsAnswerExpiredAndFinishedTurnsStayInactive()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        Assert.True((await agent.Call("approval.reply", new { requestId = "999", decision = "accept" })).GetProperty("expired").GetBoolean());
        var thread = await agent.NewThread();
        // The stand-in completes a turn of plain text before it answers turn/start.
        await agent.Send(thread, "hello");
        Assert.Equal("", (await agent.Rpc("connect/turn/state", new { threadId = thread })).GetProperty("turnId").GetString());
        Assert.Equal(0, (await agent.Call("status")).GetProperty("activeTurns").GetInt32());
    }

    [Fact]
    public void ApprovalsExpireAfterThreeMinutes()
    {
        var now = 1_000L;
        var inbox = new ApprovalInbox(() => now);
        inbox.Add(JsonDocument.Parse("""{"id":7,"method":"item/commandExecution/requestApproval","params":{"threadId":"t"}}""").RootElement);
        now += 179;
        Assert.Single(inbox.List());
        now += 1;
        Assert.Empty(inbox.List());
        Assert.Equal("7", Assert.Single(inbox.Expired()).RequestId);
    }

    [Fact]
    public void ConversationOrderPutsPinnedFirstThenLatestActivity()
    {
        var clock = 5_000L;
        var order = new ConversationOrder(Path.Combine(Directory.CreateTempSubdirectory("talritor-order-").FullName, "order.json"), () => clock);
        JsonObject[] rows = [new() { ["id"] = "a", ["recencyAt"] = 3 }, new() { ["id"] = "b", ["recencyAt"] = 4 }, new() { ["id"] = "pinned", ["recencyAt"] = 1 }];
        string[] Order() => [.. order.Apply(rows).Select(x => x["id"]!.GetValue<string>())];
        order.Pin("pinned", true);
        Assert.Equal(["pinned", "b", "a"], Order());
        clock = 10_000;
        order.Touch("a");
        Assert.Equal(["pinned", "a", "b"], Order());
        order.Pin("pinned", false);
        Assert.Equal(["a", "b", "pinned"], Order());
    }
}
