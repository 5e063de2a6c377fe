/*
 * Runs the built Phone.dll under dotnet with the relay address, a pair.invite code from the agent
 * and a folder inside the sandbox. Pair treats the first standard-output line as the sign of
 * success: it must start with "online " within 30 s. Pair then makes a pairs call to the agent
 * before returning. From then on a background task parses each further output line as JSON into a
 * list in arrival order, releasing a semaphore per line. Message scans that list from the start
 * and waits on the semaphore until its deadline.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Agent.Tests.Harness;

/// <summary>
/// The phone stand-in (stubs/Phone) paired with an agent through its pair.invite code, online on the
/// relay, with its own folder; keeps the messages it receives in order.
/// </summary>
public sealed class Phone : IAsyncDisposable
{
    readonly Process process;
    readonly List<JsonElement> messages = [];
    readonly SemaphoreSlim arrived = new(0);
    public string Folder { get; }

    Phone(Process process, string folder)
    {
        this.process = process;
        Folder = folder;
        // Starts after Pair has read the online line, so that line is never stored.
        _ = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                lock (messages) messages.Add(JsonDocument.Parse(line).RootElement.Clone());
                arrived.Release();
            }
        });
    }

    public static async Task<Phone> Pair(AgentProcess agent)
    {
        var code = (await agent.Call("pair.invite")).GetProperty("code").GetString()!;
        var folder = Path.Combine(agent.Sandbox.Folder, "phone");
        var process = agent.Sandbox.Start("dotnet", Path.Combine(Sandbox.Root, "stubs", "out", "phone", "Phone.dll"), Services.Relay, code, folder);
        // Stderr is drained at once and its text is used only in the failure message.
        var errors = process.StandardError.ReadToEndAsync();
        var online = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
        // Fails on a timeout, on end of stream (null) and on any other first line.
        if (online?.StartsWith("online ", StringComparison.Ordinal) != true) throw new InvalidOperationException("The phone did not come online: " + await errors);
        // Pair returns only after the agent has answered a pairs call.
        await agent.Call("pairs");
        return new(process, folder);
    }

    /// <summary>Waits for a message of this type, counting those already received.</summary>
    public async Task<JsonElement> Message(string type, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Starting at 0 counts earlier messages, so repeated calls for one type return the same
        // first match. Lines without a type property are skipped.
        var seen = 0;
        while (true)
        {
            lock (messages)
                for (; seen < messages.Count; seen++)
                    if (messages[seen].TryGetProperty("type", out var t) && t.GetString() == type) return messages[seen];
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException("No " + type + " on the phone.");
            await arrived.WaitAsync(left);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Kills the whole process tree. InvalidOperationException covers a process that has
        // already exited.
        try { process.Kill(true); } catch (InvalidOperationException) { }
        await process.WaitForExitAsync();
        process.Dispose();
    }
}
