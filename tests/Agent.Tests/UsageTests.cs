/*
 * Checks the agent's usage requests: reading quotas, credits, daily tokens and priced local
 * activity for a logged-in Codex account, and binding and unbinding it. It also checks that a
 * failed quota read keeps the earlier windows when the account id differs only in case. A binding
 * removed from a second device on the same relay account clears it here on the next upload, and a
 * controller device is refused. Most tests unlock the agent, log in, then drive turns through the
 * shared Turns helper.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class UsageTests
{
    /// <summary>
    /// Sends one message per model on a fresh thread and waits for each turn to complete. It then
    /// waits for the usage notification whose local activity holds one entry per model sent, so two
    /// models wait for two entries.
    /// </summary>
    static async Task<JsonElement> Turns(AgentProcess agent, params string[] models)
    {
        var thread = await agent.NewThread();
        // The anonymous object passes the model as an option of the send.
        foreach (var model in models) await agent.Completed(await agent.Send(thread, "how much is used on " + model, new { model }));
        return await agent.Notification("usage.updated", u => u.GetProperty("snapshot").GetProperty("localActivity").GetProperty("days").GetArrayLength() == models.Length);
    }

    [Fact]
    public async Task UsageShowsWindowsCreditsDailyTokensAndPricedLocalActivity()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        // Before login, the request is not refused but answered with an error field.
        Assert.Equal("请先在电脑登录 Codex 的 ChatGPT 账号。", (await agent.Call("usage.current")).GetProperty("error").GetString());
        await agent.LogIn();
        await Turns(agent, "gpt-5.4", "gpt-5.4-mini");
        var usage = (await agent.Call("usage.current")).GetProperty("snapshot");
        Assert.Equal(["primary", "secondary"], usage.GetProperty("windows").EnumerateArray().Select(w => w.GetProperty("kind").GetString()));
        Assert.Equal("0", usage.GetProperty("credits").GetProperty("balance").GetString());
        // Both turns are counted in a single daily entry, which must have positive tokens.
        Assert.True(Assert.Single(usage.GetProperty("daily").EnumerateArray()).GetProperty("tokens").GetInt64() > 0);
        var days = usage.GetProperty("localActivity").GetProperty("days").EnumerateArray().ToArray();
        Assert.Equal(["gpt-5.4", "gpt-5.4-mini"], days.Select(d => d.GetProperty("model").GetString()));
        // Each model was sent once, so each entry shows one request and a positive dollar
        // estimate.
        Assert.All(days, d => Assert.True(d.GetProperty("requests").GetInt64() == 1 && d.GetProperty("equivalentUsd").GetDecimal() > 0));
    }

    [Fact]
    public async Task UsageIsBoundListedAndUnbound()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        await agent.LogIn();
        Assert.True((await agent.Call("usage.bind")).GetProperty("bound").GetBoolean());
        var account = Assert.Single((await agent.Call("usage.accounts")).EnumerateArray());
        // The logged-in account's email is the lowercased user name at example.com.
        Assert.Equal(Environment.UserName.ToLowerInvariant() + "@example.com", account.GetProperty("snapshot").GetProperty("email").GetString());
        // An unknown binding id is refused rather than ignored.
        Assert.Equal("监控绑定不存在。", await agent.Refused("usage.unbind", new { id = "no-such-id" }));
        await agent.Call("usage.unbind", new { id = account.GetProperty("id").GetString() });
        Assert.Empty((await agent.Call("usage.accounts")).EnumerateArray());
        Assert.False((await agent.Call("usage.current")).GetProperty("bound").GetBoolean());
    }

    [Fact]
    public async Task AFailedQuotaReadKeepsTheWindowsOfTheSameAccount()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        await agent.LogIn();
        // The snapshot from the first turn is the baseline the failed read is compared against.
        var before = (await Turns(agent, "gpt-5.4")).GetProperty("snapshot");
        // The Codex sign-in expires: its limits can no longer be read. Its account id now comes in
        // capitals, which names the same account.
        var auth = Path.Combine(sandbox.CodexHome, "auth.json");
        var login = JsonNode.Parse(File.ReadAllText(auth))!;
        // An expiry of zero makes the sign-in already expired.
        login["expires_at"] = 0;
        login["account_id"] = login["account_id"]!.GetValue<string>().ToUpperInvariant();
        File.WriteAllText(auth, login.ToJsonString());
        // Binding again reads the quota, which fails. Because the upper-cased id still matches the
        // same account key, the earlier windows are kept.
        var after = (await agent.Call("usage.bind")).GetProperty("snapshot");
        Assert.Equal("unavailable", after.GetProperty("quotaError").GetString());
        Assert.Equal(before.GetProperty("accountKey").GetString(), after.GetProperty("accountKey").GetString());
        // Raw text is compared, so the windows must be unchanged in every field.
        Assert.Equal(before.GetProperty("windows").GetRawText(), after.GetProperty("windows").GetRawText());
    }

    [Fact]
    public async Task ABindingRemovedOnTheRelayIsRemovedHereOnTheNextUpload()
    {
        // A fresh account name keeps relay state from other runs out of this test.
        var account = "usage-" + Guid.NewGuid();
        using var sandbox = new Sandbox();
        using var other = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox, account);
        // Two sandboxes on the same account act as two devices sharing one relay binding.
        await using var second = await Services.Unlocked(other, account);
        await agent.LogIn();
        await agent.Call("usage.bind");
        // The second device removes the binding through the relay.
        await second.Call("usage.unbind", new { id = Assert.Single((await second.Call("usage.accounts")).EnumerateArray()).GetProperty("id").GetString() });
        // Finishing a turn triggers the usage upload that discovers the removal.
        await agent.Completed(await agent.Send(await agent.NewThread(), "hello"));
        // Waits past updates whose syncError is not a string until the error arrives.
        var view = await agent.Notification("usage.updated", u => u.GetProperty("syncError").ValueKind == JsonValueKind.String);
        Assert.Equal("监控绑定已移除，请重新绑定。", view.GetProperty("syncError").GetString());
        Assert.False(view.GetProperty("bound").GetBoolean());
    }

    [Fact]
    public async Task AControllerCannotBindUsage()
    {
        using var sandbox = new Sandbox();
        // The role is written before the agent starts, so it is read at startup.
        File.WriteAllText(Path.Combine(sandbox.State, "settings.json"), """{"deviceRole":"controller"}""");
        await using var agent = AgentProcess.Stdio(sandbox);
        Assert.Equal("请在被控端绑定 Codex 用量账号。", await agent.Refused("usage.bind"));
    }
}
