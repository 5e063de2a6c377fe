using System.Text.Json;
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
}
