/*
 * Exercises a running agent's account commands through its JSON call interface: saving settings,
 * binding a program password, locking and unlocking, changing the password, and managing devices
 * and controller pairs. Each test builds its own Sandbox, starts an agent in it, and checks the
 * replies from Call and the refusal texts from Refused. Tests that need two computers use two
 * sandboxes unlocked under one shared account name, so each agent acts as one device of that
 * account and both talk to the same relay.
 */
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class AccountTests
{
    /// <summary>
    /// Reads only the "local" section of the status reply, which carries this agent's unlocked
    /// flag, device id and role.
    /// </summary>
    static async Task<JsonElement> Local(AgentProcess agent) => (await agent.Call("status")).GetProperty("local");
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so each test gets an
    /// account name that no other test or run shares on the relay.
    /// </summary>
    static string NewAccount() => "account-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task ConfigureSavesTheSettingsAndARefusalLeavesThemUntouched()
    {
        using var sandbox = new Sandbox();
        await using var agent = AgentProcess.Stdio(sandbox);
        // The relay is sent with a trailing slash; the next assertion expects it saved without
        // one.
        var settings = await agent.Call("configure", new { relay = Services.Relay + "/", codexPath = Services.CodexPath, workspace = sandbox.Workspace });
        Assert.Equal(Services.Relay, settings.GetProperty("relay").GetString());
        Assert.Equal("服务地址必须为 HTTPS 域名。", await agent.Refused("configure", new { relay = "http://127.0.0.1", codexPath = "other", workspace = sandbox.Home }));
        Assert.Equal("工作目录不存在。", await agent.Refused("configure", new { relay = "https://127.0.0.2", codexPath = "other", workspace = Path.Combine(sandbox.Home, "missing") }));
        // Both refused calls above sent different values for all three fields, so finding the
        // first call's values here shows that a refusal saves none of them.
        var saved = (await agent.Call("status")).GetProperty("settings");
        Assert.Equal((Services.Relay, Services.CodexPath, sandbox.Workspace),
            (saved.GetProperty("relay").GetString(), saved.GetProperty("codexPath").GetString(), saved.GetProperty("workspace").GetString()));
    }

    [Fact]
    public async Task BindLockUnlockAndPasswordChange()
    {
        using var sandbox = new Sandbox().UseServices();
        await using var agent = AgentProcess.Stdio(sandbox);
        await agent.Configure();
        // A password under the minimum length is refused before anything is bound, so the agent
        // must still report itself locked.
        Assert.Equal("程序密码需要 12–256 个字符。", await agent.Refused("account.bind", new { password = "too short" }, 120));
        Assert.False((await Local(agent)).GetProperty("unlocked").GetBoolean());

        Assert.True((await agent.Bind()).GetProperty("unlocked").GetBoolean());
        await agent.Call("lock");
        Assert.False((await Local(agent)).GetProperty("unlocked").GetBoolean());
        // A wrong password is refused and leaves the agent locked; only the bound password unlocks
        // it.
        Assert.Equal("The program password is wrong.", await agent.Refused("unlock", new { password = "not the password" }));
        Assert.True((await agent.Call("unlock", new { password = Services.Password })).GetProperty("unlocked").GetBoolean());

        // The change ends every session of the account, so the lock that follows it meets a 401
        // from the relay, and still clears the agent's state.
        await agent.Call("password.change", new { currentPassword = Services.Password, newPassword = "a new program password" });
        // After the change the agent is locked, the old password no longer unlocks it, and only
        // the new one does.
        Assert.False((await Local(agent)).GetProperty("unlocked").GetBoolean());
        Assert.Equal("The program password is wrong.", await agent.Refused("unlock", new { password = Services.Password }));
        Assert.True((await agent.Call("unlock", new { password = "a new program password" })).GetProperty("unlocked").GetBoolean());
    }

    [Fact]
    public async Task DevicesOfTheAccountAndARevokedOneLosesItsSession()
    {
        var account = NewAccount();
        using var first = new Sandbox();
        using var second = new Sandbox();
        await using var host = await Services.Unlocked(first, account);
        await using var other = await Services.Unlocked(second, account);
        var otherId = (await Local(other)).GetProperty("deviceId").GetString();
        // Both agents were unlocked under the same account, so the host sees exactly two devices.
        Assert.Equal(2, (await host.Call("devices")).GetArrayLength());
        Assert.Empty((await host.Call("usage.accounts")).EnumerateArray());

        // Revoking keeps the device in the list and marks it revoked rather than removing it.
        await host.Call("device.revoke", new { id = otherId });
        Assert.Contains((await host.Call("devices")).EnumerateArray(), d => d.GetProperty("id").GetString() == otherId && d.GetProperty("revoked").GetBoolean());
        // The relay answers the revoked device's session with 401, which drops it.
        await other.Refused("devices");
        Assert.False((await Local(other)).GetProperty("unlocked").GetBoolean());
    }

    [Fact]
    public async Task InviteMakesAnotherComputerAControllerOfThisHost()
    {
        var account = NewAccount();
        using var first = new Sandbox();
        using var second = new Sandbox();
        await using var host = await Services.Unlocked(first, account);
        await using var controller = await Services.Unlocked(second, account);
        // A device that has not been paired reports the host role.
        Assert.Equal("host", (await controller.Call("device.access")).GetProperty("role").GetString());

        // The invite code comes from the host; saving the controller role on the other device
        // needs that code.
        var code = (await host.Call("pair.invite")).GetProperty("code").GetString();
        Assert.Equal("controller", (await controller.Call("device.access.save", new { role = "controller", code })).GetProperty("role").GetString());
        var pair = Assert.Single((await controller.Call("pairs")).EnumerateArray());
        // The controller's single pair names the host's device id as its peer, with platform
        // "windows" and role "host".
        Assert.Equal(((await Local(host)).GetProperty("deviceId").GetString(), "windows", "host"),
            (pair.GetProperty("peerId").GetString(), pair.GetProperty("peerPlatform").GetString(), pair.GetProperty("peerRole").GetString()));
        // The host sees the same pair from its own side, with the peer recorded as a controller.
        Assert.Equal("controller", Assert.Single((await host.Call("pairs")).EnumerateArray()).GetProperty("peerRole").GetString());

        await controller.Call("pair.remove", new { id = pair.GetProperty("id").GetString() });
        Assert.Empty((await controller.Call("pairs")).EnumerateArray());
        // With the pair removed, switching back to host needs no code, and the local status
        // agrees.
        Assert.Equal("host", (await controller.Call("device.access.save", new { role = "host" })).GetProperty("role").GetString());
        Assert.Equal("host", (await Local(controller)).GetProperty("role").GetString());
    }
}
