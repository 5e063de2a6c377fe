using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Bridge.Core;

/// <summary>The one channel StageLinQ goes out over — announce and find on UDP port 51337, follow everything else.</summary>
public sealed class StageLinQLink(ushort port = StageLinQ.DiscoveryPort,
    Func<IEnumerable<string>>? targets = null) : IStageLinQNetwork
{
    readonly Func<IEnumerable<string>> targets = targets ?? KeptBroadcastAddresses().Get;
    ushort port = port;
    static readonly TimeSpan AnnounceEvery = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The interfaces' broadcast addresses remembered ten seconds, so not every announcement enumerates the interfaces.
    /// </summary>
    private static Remembered<IReadOnlyList<string>> KeptBroadcastAddresses() =>
        new(() => BroadcastAddresses().ToList(), TimeSpan.FromSeconds(10));

    public async Task DiscoverAsync(byte[] announcement, Action<StageLinQ.DeviceInfo> found, CancellationToken cancel)
    {
        // ExclusiveAddressUse has to go before the bind: on Windows it would take the port for this process alone.
        using var udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = false, EnableBroadcast = true };
        // Other programs on this machine may listen on the same port.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bound to every IPv4 interface on the StageLinQ port, to hear announcements from any
        // network.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        // The announcement repeats until stopped, so devices keep seeing the bridge; an empty announcement is not sent.
        using var announced = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var announcing = announcement.Length == 0 ? Task.CompletedTask : AnnounceAsync(udp, announcement, announced.Token);
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                // Datagrams that do not parse as a device are ignored and receiving goes on.
                var delivery = await udp.ReceiveAsync(cancel);
                if (StageLinQ.Device(delivery.Buffer, delivery.RemoteEndPoint.Address.ToString()) is { } device)
                    found(device);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        finally
        {
            // The announcer is stopped with receiving, however receiving ended; awaiting it keeps
            // the socket alive until it has.
            announced.Cancel();
            try { await announcing; } catch (OperationCanceledException) { }
        }
    }

    /// <remarks>
    /// Sent to the directed broadcast of every interface, because on Windows the limited broadcast
    /// <c>255.255.255.255</c> is only carried by the interface the default route picks. An address that
    /// cannot be sent to is skipped.
    /// </remarks>
    private async Task AnnounceAsync(UdpClient udp, byte[] announcement, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            // Read again on every round, so interfaces that come up later are announced on within
            // ten seconds.
            foreach (var address in targets())
            {
                try { await udp.SendAsync(announcement, new IPEndPoint(IPAddress.Parse(address), port), cancel); }
                catch (SocketException) { }
            }
            // Cancellation here ends the announcer with OperationCanceledException, which the
            // caller absorbs.
            await Task.Delay(AnnounceEvery, cancel);
        }
    }

    public Task FollowAsync(StageLinQ.DeviceInfo device, byte[] token, Action<string, StageLinQ.StateValue> value, CancellationToken cancel) =>
        StageLinQConnection.FollowAsync(device, token, value, cancel);

    /// <remarks>
    /// The directed broadcast of every IPv4 address on an interface that is up.
    /// </remarks>
    public static IEnumerable<string> BroadcastAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => StageLinQ.Broadcast(a.Address.ToString(), a.IPv4Mask.ToString()))
            .OfType<string>()
            .Distinct().ToList();
}
