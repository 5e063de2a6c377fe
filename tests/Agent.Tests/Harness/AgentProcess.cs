/*
 * Gives each test its own set of folders and environment (Sandbox), starts the agent from the
 * build output with that environment, and speaks its line-delimited JSON protocol either over
 * standard input and output or over the per-user named pipe. A background Read loop parses every
 * incoming line. Answers whose numeric id matches a pending Call complete that call's task. All
 * other lines are appended to a shared notifications list, and a semaphore is released for each
 * one so Notification waiters wake and scan again. DisposeAsync kills the process tree, then
 * closes the pipe and releases the pipe lock file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Agent.Tests.Harness;

/// <summary>
/// Folders and environment of one user of the agent: its own home, state folder, Codex home and
/// workspace, with stubs/bin first on PATH.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Computed once per test process by walking up from the build output folder to the first
    /// folder that holds Talritor.slnx.
    /// </summary>
    public static string Root { get; } = FindRoot();
    /// <summary>
    /// Every Sandbox gets a new temp folder. The four subfolders below are only paths until the
    /// constructor creates them.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("talritor-test-").FullName;
    public string Home => Path.Combine(Folder, "home");
    public string State => Path.Combine(Folder, "state");
    public string CodexHome => Path.Combine(Folder, "codex");
    public string Workspace => Path.Combine(Folder, "workspace");
    /// <summary>
    /// Overrides applied in Start on top of the inherited environment. Extensions such as
    /// UseServices add or remove entries after construction, so they only affect processes started
    /// afterwards.
    /// </summary>
    public Dictionary<string, string> Environment { get; } = new();

    public Sandbox()
    {
        foreach (var folder in new[] { Home, State, CodexHome, Workspace }) Directory.CreateDirectory(folder);
        Environment["HOME"] = Home;
        Environment["TALRITOR_BRIDGE_STATE"] = State;
        Environment["CODEX_HOME"] = CodexHome;
        // Prepending stubs/bin makes programs there win over same-named ones later on the
        // inherited PATH.
        Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
    }

    static string FindRoot()
    {
        // The loop ends at the filesystem root, where Parent is null, and then falls through to
        // the throw.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "Talritor.slnx"))) return folder.FullName;
        throw new InvalidOperationException("Repository root not found.");
    }

    /// <summary>Starts a program of the build with this sandbox's environment.</summary>
    public Process Start(string program, params string[] args)
    {
        // All three streams are redirected. UTF8Encoding(false) writes no byte order mark, so the
        // first line the child reads starts with its JSON.
        var info = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            WorkingDirectory = Workspace
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // A sandbox entry replaces an inherited variable with the same key.
        foreach (var (key, value) in Environment) info.Environment[key] = value;
        return Process.Start(info)!;
    }

    public static string AgentPath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Talritor.Agent.exe" : "Talritor.Agent");

    public void Dispose()
    {
        // Only IO and access errors are swallowed, so a child still holding files does not fail
        // the test; the folder may then remain.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed class AgentError(string message) : Exception(message);

/// <summary>
/// The agent started as its users start it, over --stdio or the per-user pipe, and a client of its
/// JSON-lines protocol: calls matched by id, notifications kept in order.
/// </summary>
public sealed class AgentProcess : IAsyncDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Process process;
    readonly Stream? pipe;
    readonly FileStream? pipeLock;
    readonly StreamWriter writer;
    /// <summary>
    /// Pending calls keyed by request id. Call adds entries on the caller's thread while Read
    /// removes them on the reader task.
    /// </summary>
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> calls = new();
    /// <summary>
    /// Never trimmed and guarded by locking the list itself. Notification rescans it from index 0.
    /// </summary>
    readonly List<JsonElement> notifications = [];
    /// <summary>
    /// Released once per stored notification, so its count can exceed the number of waiters; a
    /// waiter that wakes with nothing new simply scans and waits again.
    /// </summary>
    readonly SemaphoreSlim arrived = new(0);
    /// <summary>
    /// Allows one writer at a time, so concurrent Calls cannot interleave their lines.
    /// </summary>
    readonly SemaphoreSlim sending = new(1, 1);
    readonly Task reading;
    long serial;

    public Sandbox Sandbox { get; }
    public int ProcessId => process.Id;

    AgentProcess(Sandbox sandbox, Process process, Stream? pipe, StreamReader reader, StreamWriter writer, FileStream? pipeLock = null)
    {
        Sandbox = sandbox;
        this.process = process;
        this.pipe = pipe;
        this.pipeLock = pipeLock;
        this.writer = writer;
        // Drains standard error so the agent cannot block on a full stderr pipe.
        _ = process.StandardError.ReadToEndAsync();
        reading = Task.Run(() => Read(reader));
    }

    public static AgentProcess Stdio(Sandbox sandbox)
    {
        var process = sandbox.Start(Sandbox.AgentPath, "--stdio");
        return new(sandbox, process, null, process.StandardOutput, process.StandardInput);
    }

    /// <summary>
    /// Starts the agent in its default pipe mode. Only one runs per user at a time, so a lock file
    /// makes test runs on this machine take turns.
    /// </summary>
    public static async Task<AgentProcess> Pipe(Sandbox sandbox)
    {
        // Held for this AgentProcess's lifetime and released in DisposeAsync.
        var pipeLock = await Lock(Path.Combine(Path.GetTempPath(), "talritor-agent-pipe.lock"));
        var process = sandbox.Start(Sandbox.AgentPath);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var pipe = new NamedPipeClientStream(".", "TalritorCodexBridge." + Environment.UserName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                // Each attempt waits up to 1 s. A failure is retried after 200 ms only while the
                // 20 s deadline has not passed and the agent is still running. Otherwise the
                // exception escapes; for example, if the agent exits at once, the next failed
                // connect is thrown.
                await pipe.ConnectAsync(1000);
                return new(sandbox, process, pipe, new StreamReader(pipe, new UTF8Encoding(false)), new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }, pipeLock);
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !process.HasExited) { await pipe.DisposeAsync(); await Task.Delay(200); }
        }
    }

    /// <summary>Holds a machine-wide lock file, waiting up to 30 minutes for another holder.</summary>
    public static async Task<FileStream> Lock(string path)
    {
        // Opening with FileShare.None fails with IOException while another process holds the file.
        // The open is retried every 500 ms until 30 minutes have passed, after which the
        // IOException propagates.
        for (var deadline = DateTime.UtcNow.AddMinutes(30); ; await Task.Delay(500))
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { }
        }
    }

    async Task Read(StreamReader reader)
    {
        try
        {
            // A null line means end of stream and ends the loop.
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonSerializer.Deserialize<JsonElement>(line);
                // A line counts as an answer only if its id is a number and a call with that id is
                // still pending. Anything else, including an answer to an unknown id, is stored as
                // a notification.
                if (message.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && calls.TryRemove(id.GetInt64(), out var call))
                {
                    // An error answer fails the call with the error's message, or with an empty
                    // string if that message is null.
                    if (message.TryGetProperty("error", out var error)) call.TrySetException(new AgentError(error.GetProperty("message").GetString() ?? ""));
                    else call.TrySetResult(message.GetProperty("result").Clone());
                    continue;
                }
                lock (notifications) notifications.Add(message.Clone());
                arrived.Release();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        // Once the stream ends or is closed, calls still pending fail at once instead of waiting
        // out their timeouts.
        foreach (var call in calls.Values) call.TrySetException(new AgentError("Agent connection closed."));
    }

    /// <summary>Sends one request line and returns its result; an error answer throws AgentError.</summary>
    public async Task<JsonElement> Call(string method, object? parameters = null, int seconds = 60)
    {
        var id = Interlocked.Increment(ref serial);
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so an answer that arrives immediately still finds its entry.
        calls[id] = done;
        await sending.WaitAsync();
        // A call with no parameters sends, for example, {"id":1,"method":"pairs","params":{}}.
        try { await writer.WriteLineAsync(JsonSerializer.Serialize(new { id, method, @params = parameters ?? new { } }, Json)); await writer.FlushAsync(); }
        finally { sending.Release(); }
        // If no answer arrives in time, WaitAsync throws TimeoutException.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>Calls a method that must fail and returns its error message.</summary>
    public async Task<string> Refused(string method, object? parameters = null, int seconds = 60) =>
        (await Assert.ThrowsAsync<AgentError>(() => Call(method, parameters, seconds))).Message;

    /// <summary>Waits for a notification of the method whose params match, counting those already received.</summary>
    public async Task<JsonElement> Notification(string method, Func<JsonElement, bool>? match = null, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Starting at 0 means notifications that arrived before this call also count. Two waits
        // can therefore return the same notification.
        var seen = 0;
        while (true)
        {
            lock (notifications)
            {
                for (; seen < notifications.Count; seen++)
                {
                    var item = notifications[seen];
                    if (item.GetProperty("method").GetString() == method && (match is null || match(item.GetProperty("params")))) return item.GetProperty("params");
                }
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException("No " + method + " notification.");
            // Returns false on timeout; the next pass then finds left <= 0 and throws after one
            // final scan.
            await arrived.WaitAsync(left);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Kill(true) ends the whole process tree. InvalidOperationException covers a process that
        // exits between the check and the kill.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        await process.WaitForExitAsync();
        if (pipe is not null) await pipe.DisposeAsync();
        if (pipeLock is not null) await pipeLock.DisposeAsync();
        // Waits up to 5 s for Read to finish. ContinueWith swallows both the timeout and any
        // fault.
        await reading.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
        process.Dispose();
    }
}
