using System.Net.Sockets;

namespace Bridge.Core;

/// <summary>Reads the decks of every Denon the bridge finds — follows each one itself, no instance of Engine DJ in between.</summary>
public sealed class DenonReader : IDeckReading, IDisposable
{
    private IStageLinQNetwork network;
    const string Name = "Playlist Tools Bridge", Version = "1.0";
    readonly byte[] token;
    /// <summary>How long a device whose following ended, or a discovery that ended, is left before it is taken up again.</summary>
    static readonly TimeSpan Again = TimeSpan.FromSeconds(5);
    readonly Func<DateTimeOffset> now;
    readonly CancellationTokenSource stop = new();
    readonly object guard = new();
    readonly StageLinQDecks decks = new();
    readonly Dictionary<string, Task> following = [];
    readonly Dictionary<string, DateTimeOffset> ended = [];
    // The announcement keeps repeating for the life of the reader, so a device can show up as often as the announcement does.
    Task? discovery;
    DateTimeOffset? discoveryEnded;
    bool stopped;

    /// <param name="token">An 8-byte token; a new one is made if left out.</param>
    public DenonReader(IStageLinQNetwork network, byte[]? token = null, Func<DateTimeOffset>? now = null)
    {
        this.network = network;
        // The bridge's own token, used to ignore its own announcements and to identify it when
        // following.
        this.token = token ?? StageLinQ.NewToken();
        this.now = now ?? (() => DateTimeOffset.Now);
    }

    public Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        lock (guard)
        {
            // Discovery is restarted only after Again has passed since it last ended, so a failing
            // network is not retried every reading.
            if (discovery is null && !stopped && (discoveryEnded is not { } answered || now() - answered >= Again))
                Listen();
            // With no device followed the source counts as not answering, which the loop uses to
            // slow down.
            if (following.Count == 0) throw new SourceException(SourceError.NotAnswering);
        }
        return Task.FromResult(decks.Snapshot());
    }

    /// <summary>Starts discovery on its own task; a later reading starts it again once it has ended.</summary>
    /// <remarks>
    /// Each device found is followed on its own task, so the listener goes on answering announcements.
    /// A device's deck state is removed once following it ends.
    /// </remarks>
    void Listen()
    {
        var announcement = StageLinQ.Announcement(token, Name, Version);
        discovery = Task.Run(async () =>
        {
            try { await network.DiscoverAsync(announcement, Found, stop.Token); }
            // What comes out when the listener is torn down or the network fails is expected.
            catch (Exception fault) when (fault is SocketException or System.IO.IOException or OperationCanceledException or ObjectDisposedException) { }
            // Clearing discovery under the lock lets the next reading start it again.
            lock (guard)
                (discovery, discoveryEnded) = (null, now());
        });
    }

    void Found(StageLinQ.DeviceInfo device)
    {
        var key = Convert.ToHexString(device.Token);
        lock (guard)
        {
            var at = now();
            // Devices held back longer than Again may be taken up again.
            foreach (var gone in ended.Where(e => at - e.Value >= Again).Select(e => e.Key).ToList())
                ended.Remove(gone);
            // Skipped: the bridge itself, devices not offering a connection, ones already followed
            // or recently ended, and any beyond eight.
            if (stopped || device.Token.SequenceEqual(token) || !device.Connect || following.ContainsKey(key) || ended.ContainsKey(key) || following.Count >= StageLinQ.DevicesMax)
                return;
            // Added before following starts, so a snapshot can include the device before its first
            // value arrives.
            decks.Add(device.Token, device.Software);
            following[key] = Task.Run(async () =>
            {
                try
                {
                    await network.FollowAsync(device, token, (name, value) => decks.Apply(device.Token, device.Software, name, value), stop.Token);
                }
                catch (Exception) { }
                finally
                {
                    lock (guard)
                    {
                        following.Remove(key);
                        decks.Remove(device.Token);
                        // Recording the end keeps a device that keeps announcing from being
                        // reconnected at once.
                        ended[key] = now();
                    }
                }
            });
        }
    }

    /// <remarks>For the tests: how many devices are held back after their following ended.</remarks>
    internal int EndedCount { get { lock (guard) return ended.Count; } }

    /// <summary>Stops connecting and answering decks, and announces nothing — the reader is finished with.</summary>
    public void Dispose()
    {
        // A second dispose returns early, so the token source is cancelled only once.
        lock (guard) if (stopped) return; else stopped = true;
        stop.Cancel();
    }
}
