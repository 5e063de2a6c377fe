/*
 * Sends remote procedure requests from a controller device to a paired Windows host over the
 * bridge and routes replies back to the waiting callers. Call stores a pending entry under a fresh
 * request id, sends an rpc.request and awaits the completion that Accept fills when a matching
 * rpc.result arrives. Cancel bumps a shared generation counter and fails all outstanding requests.
 * Accept also relays the host's event, approval, question and ordering messages through emit.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Talritor.Bridge.Agent;

public sealed class RemoteControl(LocalState state, BridgeClient bridge, Action<string, object?> emit)
{
    private readonly ConcurrentDictionary<string, Pending> pending = new();
    /// <summary>
    /// Read by Call before and after the awaited pair refresh; if Cancel runs in between, for
    /// example moving the counter from 3 to 4, the call is refused.
    /// </summary>
    private long generation;

    public bool Busy => !pending.IsEmpty;

    public void Cancel()
    {
        Interlocked.Increment(ref generation);
        // The snapshot lets entries be removed during the loop, and TryRemove means only the
        // remover completes each entry.
        foreach (var item in pending.ToArray())
        {
            if (pending.TryRemove(item.Key, out var value))
                value.Done.TrySetException(new InvalidOperationException("设备连接已切换或锁定。请求不会自动重发。"));
        }
    }

    public async Task<JsonElement> Call(string method, JsonElement parameters)
    {
        bridge.RequireUnlocked();
        var version = Volatile.Read(ref generation);
        var target = state.Settings.TargetDeviceId;
        if (string.IsNullOrEmpty(target)) throw new InvalidOperationException("请在设备页选择已授权的被控端。");
        await bridge.RefreshPairs();
        if (state.Settings.DeviceRole != "controller" || version != Volatile.Read(ref generation))
            throw new InvalidOperationException("设备连接已变化，请重试。");
        var pair = bridge.Pairs.SingleOrDefault(value => value.PeerId == target && value.PeerPlatform == "windows" && value.PeerRole == "host")
            ?? throw new InvalidOperationException("被控端授权已撤销，请重新绑定。");
        var id = Crypto.Id();
        // Accept completes this source, so asynchronous continuations keep the caller's remaining
        // code from running inline inside Accept.
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = new Pending(pair.PeerId, pair.Id, done);
        try
        {
            await bridge.Send(target, new { type = "rpc.request", requestId = id, method, @params = parameters }, quiet: false);
            return await done.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("被控端响应超时，请确认被控端在线且已解锁。操作不会自动重发。");
        }
        finally
        {
            // Runs on success, timeout, send failure or error reply, so Busy turns false once no
            // call is waiting.
            pending.TryRemove(id, out _);
        }
    }

    public bool Accept(JsonElement message, PairView peer)
    {
        var type = message.TryGetProperty("type", out var value) ? value.GetString() : "";
        if (type == "rpc.result")
        {
            // A reply whose peer or pair differs from the one recorded at send time is ignored, so
            // that request still waits for its three-minute timeout.
            if (message.TryGetProperty("requestId", out var request) && pending.TryGetValue(request.GetString() ?? "", out var item)
                && item.Peer == peer.PeerId && item.Pair == peer.Id)
            {
                if (message.TryGetProperty("error", out var error)) item.Done.TrySetException(new InvalidOperationException(error.GetString() ?? "远程操作失败。"));
                else if (message.TryGetProperty("result", out var result)) item.Done.TrySetResult(result.Clone());
            }
            // Every rpc.result counts as handled, even one that matched no pending request.
            return true;
        }
        if (state.Settings.DeviceRole != "controller") return false;
        // Messages arriving while locked or from a non-target peer are consumed without being
        // emitted.
        if (!bridge.Unlocked || peer.PeerId != state.Settings.TargetDeviceId || peer.PeerRole != "host") return true;
        if (type == "codex.event" && message.TryGetProperty("message", out var payload)) emit("codex.event", payload.Clone());
        else if (type is "codex.approval" or "codex.approval.resolved" or "codex.question" or "codex.question.resolved" or "conversation.order") emit(type!, message.Clone());
        return true;
    }

    public static readonly HashSet<string> Forwarded =
    [
        "guidance.read", "guidance.save",
        "collaboration.read", "collaboration.save",
        "antigravity.models", "antigravity.chat.send", "antigravity.chat.read", "antigravity.chat.cancel",
        "codex.rpc", "approval.list", "approval.reply", "question.list", "question.reply", "files.list", "files.read", "files.write", "attachments.read", "usage.current"
    ];

    private sealed record Pending(string Peer, string Pair, TaskCompletionSource<JsonElement> Done);
}
