/*
 * Checks how a Codex turn calls on Antigravity models: the models a thread may use, the question
 * raised for each collaboration request, the cap of two rounds per turn, and the refusals around
 * saving a selection. The first test starts a turn whose three lines each request collaboration,
 * answers two questions by picking a model, and reads the final agent message. The second checks
 * that a selection can only be saved after the thread's catalog has been read.
 */
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class CollaborationTests
{
    [Fact]
    public async Task ACodexTurnAsksTheChosenAntigravityModelTwiceButNotAThirdTime()
    {
        using var sandbox = new Sandbox().WithAntigravity();
        await using var agent = await Services.Unlocked(sandbox, pipe: true);
        var threadId = (await agent.Call("codex.rpc", new { method = "thread/start", @params = new { } })).GetProperty("thread").GetProperty("id").GetString();
        // The catalog lists each Antigravity model under an "@antigravity/" prefix, and that full
        // id is what a selection saves.
        var models = (await agent.Call("collaboration.read", new { threadId })).GetProperty("models").EnumerateArray().Select(m => m.GetProperty("id").GetString()!).ToArray();
        Assert.Equal(["@antigravity/agy-swift", "@antigravity/agy-deep"], models);
        await agent.Call("collaboration.save", new { threadId, ids = models });
        Assert.Equal(models, (await agent.Call("collaboration.read", new { threadId })).GetProperty("selected").EnumerateArray().Select(m => m.GetString()));

        var collaborate = "mcp collaborate: {\"jobs\":[{\"role\":\"research\",\"brief\":\"Compare merge sort and quicksort.\"}]}";
        // Three identical requests in one turn; only the first two are asked about, and the third
        // is turned down in the reply.
        await agent.Call("codex.rpc", new { method = "turn/start", @params = new { threadId, text = string.Join("\n", collaborate, collaborate, collaborate) } });
        var answered = new List<string?>();
        for (var round = 0; round < 2; round++)
        {
            // Skipping request ids already answered makes the second round wait for a new question
            // rather than match the first again.
            var question = await agent.Notification("codex.question", q => !answered.Contains(q.GetProperty("requestId").GetString()));
            answered.Add(question.GetProperty("requestId").GetString());
            var asked = question.GetProperty("params").GetProperty("questions")[0];
            // Each question has a single entry, id "work-0", for the request's one job, with the
            // selected models among its options.
            Assert.Equal("work-0", asked.GetProperty("id").GetString());
            Assert.Contains("@antigravity/agy-deep", asked.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("label").GetString()));
            // The answer picks agy-deep for job work-0, so both rounds are answered by that model.
            await agent.Call("question.reply", new { requestId = question.GetProperty("requestId").GetString(), answers = new Dictionary<string, object> { ["work-0"] = new { answers = new[] { "@antigravity/agy-deep" } } } });
        }
        // The final reply can take longer than other waits, so this one is given 120.
        var reply = await agent.Notification("codex.event", e => e.GetProperty("method").GetString() == "item/completed" && e.GetProperty("params").GetProperty("item").GetProperty("type").GetString() == "agentMessage", 120);
        // One line per request: the first round with the job's brief, the second as agy-deep's
        // second turn, and the third reporting the cap.
        var text = reply.GetProperty("params").GetProperty("item").GetProperty("text").GetString()!.Split('\n');
        Assert.Contains("agy-deep, turn 1:", text[0]);
        Assert.Contains("Compare merge sort and quicksort.", text[0]);
        Assert.Contains("agy-deep, turn 2:", text[1]);
        Assert.Contains("already requested two collaboration rounds", text[2]);
    }

    [Fact]
    public async Task ASelectionNeedsAFreshCatalogAndModelProfilesStayDisabled()
    {
        using var sandbox = new Sandbox().WithAntigravity();
        await using var agent = await Services.Unlocked(sandbox);
        var save = new { threadId = "thread-1", ids = new[] { "@antigravity/agy-swift" } };
        // Saving before any collaboration.read for the thread is refused; after a read, an id
        // missing from the catalog is still refused, while a listed one is saved.
        Assert.Contains("Refresh the model list", await agent.Refused("collaboration.save", save));
        await agent.Call("collaboration.read", new { threadId = "thread-1" });
        Assert.Contains("Refresh the model list", await agent.Refused("collaboration.save", save with { ids = new[] { "@antigravity/agy-none" } }));
        await agent.Call("collaboration.save", save);
        // Model profiles are refused outright, even with a saved selection.
        Assert.Equal("Model collaboration is disabled in this release.", await agent.Refused("modelProfiles.read"));
    }
}
