/*
 * Checks the agent's Antigravity chat commands: the model list, a turn drafted by one model and
 * revised after a review by another, cancellation, and the rules on reviewer choice and repeated
 * requests. A send only starts the turn, so Finished polls antigravity.chat.read for the same chat
 * and request ids until the status leaves "running".
 */
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class AntigravityTests
{
    static async Task<JsonElement> Finished(AgentProcess agent, Guid chatId, Guid requestId)
    {
        // The first read happens at once and later ones 200 ms apart; the read with i = 301 is the
        // first past the limit, so after 302 reads, about 60 seconds, the last snapshot is
        // returned even if still running instead of waiting forever.
        for (var i = 0; ; i++, await Task.Delay(200))
        {
            var snapshot = await agent.Call("antigravity.chat.read", new { chatId, requestId });
            if (snapshot.GetProperty("status").GetString() != "running" || i > 300) return snapshot;
        }
    }

    [Fact]
    public async Task ModelsAndAChatDraftedReviewedAndRevisedOrCancelled()
    {
        using var sandbox = new Sandbox().WithAntigravity();
        await using var agent = await Services.Unlocked(sandbox);
        var models = (await agent.Call("antigravity.models")).GetProperty("models").EnumerateArray().Select(m => m.GetProperty("id").GetString()!).ToArray();
        // The order matters: the swift model is listed before the deep one.
        Assert.Equal(["agy-swift", "agy-deep"], models);

        var chatId = Guid.NewGuid();
        var requestId = Guid.NewGuid();
        // The reviewer differs from the model, so the answer is drafted by agy-swift and reviewed
        // by agy-deep.
        await agent.Call("antigravity.chat.send", new { chatId, requestId, model = "agy-swift", reviewer = "agy-deep", text = "Which sort is stable?" });
        var done = await Finished(agent, chatId, requestId);
        Assert.Equal("complete", done.GetProperty("status").GetString());
        // The revision continues the draft's conversation with the review as its message.
        Assert.StartsWith("agy-swift, turn 2:", done.GetProperty("answer").GetString());
        Assert.Contains("agy-deep, turn 1:", done.GetProperty("answer").GetString());

        var cancelled = Guid.NewGuid();
        // A second request on the same chat, cancelled while running; its snapshot must settle on
        // "cancelled" rather than "complete".
        await agent.Call("antigravity.chat.send", new { chatId, requestId = cancelled, model = "agy-swift", reviewer = "agy-deep", text = "And which is fastest?" });
        await agent.Call("antigravity.chat.cancel", new { chatId, requestId = cancelled });
        Assert.Equal("cancelled", (await Finished(agent, chatId, cancelled)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task ChatRulesRefuseAReviewerEqualToTheModelAndKeepARepeatedRequest()
    {
        using var sandbox = new Sandbox().WithAntigravity();
        await using var agent = await Services.Unlocked(sandbox);
        var chatId = Guid.NewGuid();
        // A reviewer equal to the model is refused before any turn starts.
        Assert.Contains("不同的模型", await agent.Refused("antigravity.chat.send", new { chatId, requestId = Guid.NewGuid(), model = "agy-swift", reviewer = "agy-swift", text = "Hello" }));

        var requestId = Guid.NewGuid();
        var send = new { chatId, requestId, model = "agy-swift", text = "Hello" };
        await agent.Call("antigravity.chat.send", send);
        // Repeating the exact chat and request ids returns the request already running instead of
        // starting another.
        var again = await agent.Call("antigravity.chat.send", send);
        Assert.Equal(requestId, again.GetProperty("requestId").GetGuid());
        Assert.Equal("running", again.GetProperty("status").GetString());
        // A new request id on the same chat is refused while its turn still runs.
        Assert.Equal("本轮仍在运行。", await agent.Refused("antigravity.chat.send", send with { requestId = Guid.NewGuid() }));
        Assert.Equal("complete", (await Finished(agent, chatId, requestId)).GetProperty("status").GetString());
    }
}
