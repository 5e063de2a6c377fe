/*
 * Runs a Codex app-server child process and exchanges newline-delimited JSON messages with it over
 * its standard input and output. Start launches the process under a gate, starts background
 * readers for stdout and stderr, then sends the initialize call followed by the initialized
 * message. Call takes the next numeric id, records a pending completion keyed by that id together
 * with its owning process, writes the message through Send, and waits for Read to match the
 * response. Read passes server requests to Request and notifications to Notification. When its
 * process's output ends or fails, Read fails that process's pending calls and stops it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Talritor.Bridge.Agent;

/// <summary>
/// Owns a single Codex app-server child process. When the process exits, every in-flight correlated request
/// owned by it fails and the <see cref="Stopped"/> callback runs.
/// </summary>
public sealed class CodexProcess
{
    public CodexProcess(Action<string, object> emit) => this.emit = emit;

    /// <summary>
    /// MaxDepth 128 lets more deeply nested messages deserialize than the serializer's default
    /// limit of 64.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 128 };
    Action<string, object> emit;
    /// <summary>
    /// startGate lets only one Start run at a time; write keeps concurrent Send calls from
    /// interleaving lines on stdin.
    /// </summary>
    readonly SemaphoreSlim startGate = new(1, 1), write = new(1, 1);
    /// <summary>Owning child process and its correlated-response completion source.</summary>
    private sealed record Pending(Process Owner, TaskCompletionSource<JsonElement> Done);
    Process? process;
    bool initialized;
    /// <summary>
    /// Incremented atomically by Call, so the first request id is 1 and ids are never reused.
    /// </summary>
    long serial;
    readonly ConcurrentDictionary<long, Pending> pending = new();

    public Func<Task>? Stopped { get; set; }
    public Func<JsonElement, Task>? Request { get; set; }
    public Func<JsonElement, Task>? Notification { get; set; }
    public bool Running => process is { HasExited: false };

    public async Task Start(string executable)
    {
        await startGate.WaitAsync();
        try
        {
            // Returns early only when the process is both running and initialized; otherwise a new
            // process is launched and becomes current.
            if (Running && initialized) return;
            if (!File.Exists(executable)) throw new InvalidOperationException("请在设置中选择 Codex 可执行文件。");
            var current = new Process
            {
                StartInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = new UTF8Encoding(false, true),
                    StandardErrorEncoding = new UTF8Encoding(false),
                    CreateNoWindow = true
                }
            };
            current.StartInfo.ArgumentList.Add("app-server");
            current.StartInfo.ArgumentList.Add("--listen");
            current.StartInfo.ArgumentList.Add("stdio://");
            // process must be set before the initialize call, because Call and Send reject any
            // owner that is not the current process.
            current.Start(); process = current; initialized = false;
            // The readers start before initialize so its response can be read; draining stderr
            // keeps the child from blocking when that pipe fills.
            _ = Read(current); _ = DrainErrors(current);
            try
            {
                await Call("initialize", new { clientInfo = new { name = "talritor_codex_connect", title = "AicgLinks", version = "0.1.17" }, capabilities = new { experimentalApi = true } }, TimeSpan.FromSeconds(30));
                await Send(new { method = "initialized" }, current);
                initialized = true;
            }
            catch { Stop(current); throw; }
        }
        finally { startGate.Release(); }
    }
    static async Task DrainErrors(Process p)
    { try { while (await p.StandardError.ReadLineAsync() != null) { } } catch (Exception ex) when (ex is IOException or InvalidOperationException) { } }

    void Stop(Process current)
    {
        // Clears state only if this is still the active process, so stopping an older process
        // never detaches a newer one.
        if (ReferenceEquals(process, current))
        { initialized = false; process = null; }
        try { if (!current.HasExited) current.Kill(true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    private async Task Read(Process p)
    {
        var reason = "Codex 进程已退出，请刷新后重试。";
        try
        {
            while (await p.StandardOutput.ReadLineAsync() is { } line)
            {
                var n = JsonSerializer.Deserialize<JsonElement>(line, Json);
                // A response has a numeric id, has no method, and matches a pending entry;
                // TryRemove completes each entry only once. A response with an unknown id falls
                // through and is ignored.
                if (n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                    && !n.TryGetProperty("method", out _) && pending.TryRemove(id.GetInt64(), out var call))
                {
                    if (n.TryGetProperty("error", out var e)) call.Done.TrySetException(new InvalidOperationException(e.TryGetProperty("message", out var m) ? m.GetString() : "Codex 调用失败。"));
                    else call.Done.TrySetResult(n.GetProperty("result").Clone());
                    continue;
                }
                // Server-to-client requests carry both id and method; answer them with Reply using
                // that id.
                if (n.TryGetProperty("id", out _) && n.TryGetProperty("method", out _)) { if (Request != null) _ = Request(n.Clone()); continue; }
                if (n.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String)
                {
                    // account/ notifications are withheld from emit but still reach Notification.
                    if (!method.GetString()!.StartsWith("account/", StringComparison.Ordinal)) emit("codex.event", n);
                    if (Notification != null) _ = Notification(n.Clone());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or DecoderFallbackException)
        { reason = "Codex 输出读取失败（" + ex.GetType().Name + "），请刷新重试。"; emit("codex.error", new { message = reason }); return; }
        finally
        {
            // Runs on normal end-of-output too, with the default reason; only entries owned by p
            // fail, so calls made on a newer process survive.
            foreach (var stale in pending.Where(x => ReferenceEquals(x.Value.Owner, p)).ToArray())
                if (pending.TryRemove(stale.Key, out var call)) call.Done.TrySetException(new InvalidOperationException(reason));
            // Stopped fires only if p was still the current process.
            if (ReferenceEquals(process, p)) { Stop(p); if (Stopped != null) await Stopped(); }
            p.Dispose();
        }
    }

    public async Task<JsonElement> Call(string method, object? parameters = null, TimeSpan? timeout = null)
    {
        var owner = process;
        if (owner is null || owner.HasExited) throw new InvalidOperationException("Codex 未启动。");
        var id = Interlocked.Increment(ref serial);
        // Continuations run asynchronously, so awaiting callers never execute inline on the Read
        // loop.
        var task = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = new Pending(owner, task);
        // The default wait is 3 minutes. After a timeout, finally removes the id, so a late
        // response is ignored.
        try { await Send(new { id, method, @params = parameters }, owner); return await task.Task.WaitAsync(timeout ?? TimeSpan.FromMinutes(3)); }
        catch (TimeoutException) { throw new InvalidOperationException("Codex 请求超时（" + method + "）。可刷新重试；发送消息等操作不会自动重放。"); }
        finally { pending.TryRemove(id, out _); }
    }

    public async Task Reply(JsonElement id, object result) => await Send(new { id, result }, process ?? throw new InvalidOperationException("Codex 未启动。"));
    private async Task Send(object value, Process owner)
    {
        await write.WaitAsync();
        try
        {
            // Checked under the write lock so a line never goes to a replaced or exited process.
            if (!ReferenceEquals(owner, process) || owner.HasExited) throw new InvalidOperationException("Codex 连接已关闭。");
            await owner.StandardInput.WriteLineAsync(JsonSerializer.Serialize(value, Json));
            await owner.StandardInput.FlushAsync();
        }
        finally { write.Release(); }
    }
}
