/*
 * Tests remote control between two agents in one account: a host PC and a controller PC that joins
 * with the host's pairing code and selects it as its target. New threads and turns, approval
 * replies and file and attachment reads made on the controller run on the host, and their results
 * and events come back. Further tests check which requests the host refuses, that a removed pair
 * stops working, that a role change waits for a running remote request, and that RemoteControl
 * ignores a result sent by another peer.
 */
using System.Reflection;
using System.Text.Json;
using Talritor.Bridge;
using Talritor.Bridge.Agent;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class RemoteControlTests
{
    /// <summary>Two PCs bound into one account: the host, and a second one made its controller with the host's pairing code and pointed at it.</summary>
    sealed class TwoPcs : IAsyncDisposable
    {
        /// <summary>
        /// Each PC has its own sandbox, removed only after both agents have stopped.
        /// </summary>
        readonly Sandbox hostSandbox = new(), controllerSandbox = new();
        /// <summary>
        /// Set by Paired; DisposeAsync skips any agent that was never started.
        /// </summary>
        public AgentProcess Host = null!, Controller = null!;
        public string HostId = "";

        public static async Task<TwoPcs> Paired()
        {
            var pcs = new TwoPcs();
            // A new account ID shared by both PCs puts them in the same account.
            var account = Guid.NewGuid().ToString("N");
            pcs.Host = await Services.Unlocked(pcs.hostSandbox, account);
            pcs.Controller = await Services.Unlocked(pcs.controllerSandbox, account);
            pcs.HostId = (await pcs.Host.Call("status")).GetProperty("local").GetProperty("deviceId").GetString()!;
            // The host's invite code lets the controller save itself as a controller;
            // target.select comes afterwards, since a device not paired as host is refused.
            var code = (await pcs.Host.Call("pair.invite")).GetProperty("code").GetString();
            await pcs.Controller.Call("device.access.save", new { role = "controller", code });
            await pcs.Controller.Call("target.select", new { deviceId = pcs.HostId });
            return pcs;
        }

        public async ValueTask DisposeAsync()
        {
            // The controller stops before the host, then both sandboxes are removed.
            if (Controller is not null) await Controller.DisposeAsync();
            if (Host is not null) await Host.DisposeAsync();
            hostSandbox.Dispose();
            controllerSandbox.Dispose();
        }
    }

    [Fact]
    public async Task SecondPcPairsAsControllerAndSelectsTheHost()
    {
        await using var pcs = await TwoPcs.Paired();
        var local = (await pcs.Controller.Call("status")).GetProperty("local");
        Assert.Equal("controller", local.GetProperty("role").GetString());
        Assert.Equal(pcs.HostId, local.GetProperty("targetDeviceId").GetString());
        // The controller's pair list holds the host under the host role.
        Assert.Contains(local.GetProperty("pairs").EnumerateArray(), p => p.GetProperty("peerId").GetString() == pcs.HostId && p.GetProperty("peerRole").GetString() == "host");
        // A device that is not a paired host cannot be selected, and the host stays the target.
        var own = local.GetProperty("deviceId").GetString();
        Assert.Equal("请先在被控端授权当前设备。", await pcs.Controller.Refused("target.select", new { deviceId = own }));
        Assert.Equal(pcs.HostId, (await pcs.Controller.Call("status")).GetProperty("local").GetProperty("targetDeviceId").GetString());
    }

    [Fact]
    public async Task ThreadAndTurnStartedFromTheControllerRunOnTheHostAndTheirEventsComeBack()
    {
        await using var pcs = await TwoPcs.Paired();
        var thread = await pcs.Controller.NewThread();
        var turn = await pcs.Controller.Send(thread, "hello host");
        Assert.Equal("echo: hello host", Codex.Reply(await pcs.Controller.Completed(turn)));
        await pcs.Controller.Notification("conversation.order", o => o.GetProperty("threadId").GetString() == thread);
        // Both sides are notified: the controller of the thread's order, the host of the
        // turn/start it ran for the controller.
        await pcs.Host.Notification("conversation.remote", r => r.GetProperty("operation").GetString() == "turn/start" && r.GetProperty("turnId").GetString() == turn);
    }

    [Fact]
    public async Task ControllerAnswersAnApprovalOfTheHost()
    {
        await using var pcs = await TwoPcs.Paired();
        var turn = await pcs.Controller.Send(await pcs.Controller.NewThread(), "run: echo approved > ran.txt");
        var approval = await pcs.Controller.Notification("codex.approval");
        var requestId = approval.GetProperty("requestId").GetString();
        // The host's pending approval shows in the controller's list under the same requestId.
        Assert.Contains((await pcs.Controller.Call("approval.list")).EnumerateArray(), a => a.GetProperty("requestId").GetString() == requestId);
        await pcs.Controller.Call("approval.reply", new { requestId, decision = "accept" });
        await pcs.Controller.Notification("codex.approval.resolved", r => r.GetProperty("requestId").GetString() == requestId);
        await pcs.Controller.Completed(turn);
        // The command ran in the host's workspace, not the controller's.
        Assert.Equal("approved", File.ReadAllText(Path.Combine(pcs.Host.Sandbox.Workspace, "ran.txt")).Trim());
    }

    [Fact]
    public async Task ControllerReadsAFileOfTheHostsWorkspace()
    {
        await using var pcs = await TwoPcs.Paired();
        File.WriteAllText(Path.Combine(pcs.Host.Sandbox.Workspace, "notes.txt"), "from the host");
        var read = await pcs.Controller.Call("files.read", new { path = "notes.txt" });
        Assert.Equal("from the host", System.Text.Encoding.UTF8.GetString(read.GetProperty("dataBase64").GetBytesFromBase64()));
        // An image sent from the controller is kept on the host, so it is read back from there.
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3];
        // The attachment ID is the lowercase hex SHA-256 of the bytes plus the png extension, and
        // the file is placed under the host's state folder.
        var id = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(png)) + ".png";
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(pcs.Host.Sandbox.State, "attachments")).FullName, id), png);
        Assert.Equal(png, (await pcs.Controller.Call("attachments.read", new { id })).GetProperty("dataBase64").GetBytesFromBase64());
    }

    [Fact]
    public async Task HostRefusesAMethodItDoesNotServeRemotely()
    {
        using var sandbox = new Sandbox();
        await using var host = await Services.Unlocked(sandbox);
        // A bare peer joins with the invite code and sends requests as a controller would.
        using var phone = await Peer.Join((await host.Call("pair.invite")).GetProperty("code").GetString()!);
        Assert.True((await phone.Request("files.list", new { path = "" })).TryGetProperty("result", out _));
        // pair.invite is a method the host will not run for a controller.
        Assert.Equal("控制端不允许调用此方法。", (await phone.Request("pair.invite", new { })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task RevokedPairRefusesTheRequest()
    {
        await using var pcs = await TwoPcs.Paired();
        // The host has exactly one pair, the controller's, and removing it revokes the controller.
        var pair = (await pcs.Host.Call("pairs")).EnumerateArray().Single().GetProperty("id").GetString();
        await pcs.Host.Call("pair.remove", new { id = pair });
        Assert.Equal("被控端授权已撤销，请重新绑定。", await pcs.Controller.Refused("files.list", new { path = "" }));
    }

    [Fact]
    public async Task RoleChangeIsRefusedWhileARemoteRequestRuns()
    {
        await using var pcs = await TwoPcs.Paired();
        // With the host locked the request stays unanswered; the relay tells the controller it was not delivered.
        await pcs.Host.Call("lock");
        // Not awaited: the call stays pending while the locked host cannot answer.
        var running = pcs.Controller.Call("files.list", new { path = "" }, 300);
        await pcs.Controller.Notification("relay.error");
        // A role change is refused while that remote request is still outstanding.
        Assert.Equal("请等待本机操作结束后再更改设备角色。", await pcs.Controller.Refused("device.access.save", new { role = "host" }));
        Assert.False(running.IsCompleted);
    }

    [Fact]
    public void ResultFromAnotherPeerIsIgnored()
    {
        // Built with null dependencies; this test touches only the pending table and Accept.
        var remote = new RemoteControl(null!, null!, (_, _) => { });
        var done = new TaskCompletionSource<JsonElement>();
        // Reaches the private pending table by reflection and registers request r1 as waiting for
        // a result from peer host on pair pair.
        var pending = (System.Collections.IDictionary)typeof(RemoteControl).GetField("pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(remote)!;
        pending["r1"] = Activator.CreateInstance(typeof(RemoteControl).GetNestedType("Pending", BindingFlags.NonPublic)!, "host", "pair", done);
        var result = JsonSerializer.SerializeToElement(new { type = "rpc.result", requestId = "r1", result = new { ok = true } });
        // Accept reports every result as handled, but completes the request only when both the
        // pair ID and the peer ID match the entry; the right peer on the wrong pair is not enough.
        Assert.True(remote.Accept(result, new PairView("other-pair", "other", "PC", "windows", "", "host")));
        Assert.True(remote.Accept(result, new PairView("other-pair", "host", "PC", "windows", "", "host")));
        Assert.False(done.Task.IsCompleted);
        Assert.True(remote.Accept(result, new PairView("pair", "host", "PC", "windows", "", "host")));
        Assert.True(done.Task.IsCompletedSuccessfully);
    }
}
