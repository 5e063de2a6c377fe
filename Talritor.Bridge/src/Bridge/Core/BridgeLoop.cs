using System.Threading;

namespace Bridge.Core;

/// <summary>The bridge's cycle, apart from the window that shows it.</summary>
/// <remarks>
/// The request goes out on its own task, straight after each reading; its answer lands when it lands,
/// and a request in flight is awaited — never replaced — if the loop outruns the way to the show.
/// </remarks>
public sealed class BridgeLoop(Func<BridgeSettings, CancellationToken, BridgeEngine> build, Func<TimeSpan, CancellationToken, Task> wait,
    Action<BridgeStatus> show, Func<DateTimeOffset> now, Action<Exception>? failed = null) : IAsyncDisposable
{
    /// <summary>
    /// The pace a quiet source is read at once QuietAfter unanswered readings have passed;
    /// otherwise the loop waits one second.
    /// </summary>
    public static readonly TimeSpan QuietEvery = TimeSpan.FromSeconds(5);

    /// <summary>The unanswered readings a show waits through before it stops reading every second and reads this often instead.</summary>
    public const int QuietAfter = 30;

    readonly SemaphoreSlim starting = new(1, 1);
    BridgeEngine? engine;
    CancellationTokenSource? stop;
    Task running = Task.CompletedTask, syncing = Task.CompletedTask;
    readonly object actions = new();
    Task acting = Task.CompletedTask;

    public bool Running => engine is not null && stop?.IsCancellationRequested == false;

    /// <summary>Stops the previous loop, then starts one — only if the settings are complete.</summary>
    public async Task StartAsync(BridgeSettings settings)
    {
        // Start and dispose share this gate, so two starts cannot interleave their stop and build
        // and leave two loops running.
        await starting.WaitAsync();
        try
        {
            // The old loop is awaited to its end, and its pending request and queued actions
            // finish, before the new engine replaces it.
            await Stop(true);
            if (!settings.IsComplete)
                return;
            // Each loop gets its own source, so cancelling the old loop never reaches the new one.
            CancellationTokenSource cancel = new();
            BridgeEngine next = build(settings, cancel.Token);
            engine = next;
            stop = cancel;
            // The loop is handed its own engine and token, not the fields, which the next start
            // overwrites.
            running = Task.Run(() => Run(next, cancel.Token));
        }
        finally { starting.Release(); }
    }

    async Task Stop(bool waitForServer)
    {
        // Null before any start; cancelling twice is harmless.
        stop?.Cancel();
        try { await running; } catch (OperationCanceledException) { }
        if (waitForServer)
        {
            await syncing;
            Task pressed;
            // An action queued while this one is awaited replaces the tail, so the tail is read
            // again until it stands still.
            do { lock (actions) pressed = acting; await pressed; }
            while (pressed != Volatile.Read(ref acting));
        }
        // Disposed only after the loop, request and actions have ended, so none of them works on a
        // disposed engine.
        engine?.Dispose();
        stop?.Dispose();
        (engine, stop, running, syncing) = (null, null, Task.CompletedTask, Task.CompletedTask);
    }

    async Task Run(BridgeEngine running, CancellationToken cancel)
    {
        var notAnswered = 0;
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await running.ReadAsync(now());
                // Any answered reading resets the count, so one answer brings back the one-second
                // pace.
                notAnswered = running.Status.Source == SourceState.NotAnswering ? notAnswered + 1 : 0;
                // Only one request is in flight: while it runs, readings go on without starting
                // another.
                if (syncing.IsCompleted)
                    syncing = Sync(running, cancel);
                // A read that comes in after the show was switched off is dropped, not drawn — the
                // window is being torn down and must not get a late paint.
                if (cancel.IsCancellationRequested)
                    break;
                show(running.Status);
            }
            catch (Exception fault) when (!cancel.IsCancellationRequested) { failed?.Invoke(fault); }
            // A fault once the loop is cancelled ends it, as the cancellation does.
            catch (Exception) { break; }
            // Cancellation during the wait ends the loop; a fault in the reading above does not.
            try { await wait(notAnswered >= QuietAfter ? QuietEvery : TimeSpan.FromSeconds(1), cancel); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task Sync(BridgeEngine running, CancellationToken cancel)
    {
        try
        {
            // The request's answer is shown even though the loop may have shown newer readings
            // meanwhile.
            await running.SyncAsync(now());
            if (!cancel.IsCancellationRequested)
                show(running.Status);
        }
        catch (Exception fault) when (!cancel.IsCancellationRequested) { failed?.Invoke(fault); }
        catch (Exception) { }
    }

    public Task HideCurrentAsync() => Act(e => e.HideCurrentAsync());
    public Task UndoLastAsync() => Act(e => e.UndoLastAsync());
    public Task EndGigAsync() => Act(e => e.EndGigAsync());
    public Task SetSharingAsync(bool on) => Act(e => e.SetSharingAsync(on));

    /// <remarks>
    /// Actions queue behind one another, so two quick taps cannot work on the same list at once; after
    /// each, the window is brought up to date again.
    /// </remarks>
    async Task Act(Func<BridgeEngine, Task> action)
    {
        // Without a running engine the action is dropped, and nothing is shown.
        if (engine is not { } current) return;
        Task after;
        lock (actions)
        {
            // Read and replaced under the lock, so each new action chains behind exactly the one
            // queued before it.
            Task before = acting;
            after = Task.Run(async () =>
            {
                await before;
                await action(current);
            });
            // The chain synchronises on `after`, not on this, so its own outcome is not observed here — only on the
            // caller's own task, which is awaited right below.
            acting = after.ContinueWith(_ => { }, TaskScheduler.Default);
        }
        // A fault in the action reaches this caller only; the chain itself never faults.
        await after;
        show(current.Status);
    }

    /// <summary>Stops the loop — awaiting it, so the loop has definitively ended.</summary>
    public async ValueTask DisposeAsync()
    {
        await starting.WaitAsync();
        // Queued actions and the request are not awaited here, unlike a restart.
        try { await Stop(false); }
        finally { starting.Release(); }
    }
}
