using Agent.Tests.Harness;

namespace Agent.Tests;

public class AccountTests
{
    [Fact]
    public async Task BindUnlocksTheAgentWithItsRelayConnection()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        var local = (await agent.Call("status")).GetProperty("local");
        Assert.True(local.GetProperty("unlocked").GetBoolean());
        Assert.True(local.GetProperty("connected").GetBoolean());
    }
}
