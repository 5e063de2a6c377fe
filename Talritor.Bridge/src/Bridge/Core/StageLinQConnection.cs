/*
 * Connects to a StageLinQ device over TCP, asks its main connection for the services it offers and
 * reads answers until the StateMap port is known, then opens a second connection to that port. On
 * that connection it announces itself with its own local port, subscribes to every path in Paths,
 * and hands each decoded value to the caller's callback until the caller cancels or the device
 * closes the stream. Meanwhile a background loop writes a reference message on the main connection
 * at each KeepEvery interval. The finally block stops that loop and waits for it, so it has ended
 * before either socket is disposed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static System.Convert;
using static Bridge.Core.StageLinQ;

namespace Bridge.Core;

/// <summary>What a StageLinQ device could not give.</summary>
public sealed class StageLinQException(string message) : Exception(message);

/// <summary>A connection to a device's state, and what it was told.</summary>
public static class StageLinQConnection
{
    /// <summary>
    /// The state map of a device, every value it sends reported through
    /// <paramref name="value" />, until <paramref name="cancel" /> is asked.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="answerWithin" /> is how long the device gets to
    /// connect, announce and answer.
    /// </para>
    /// <para>
    /// A reference is sent on the main connection every quarter second to
    /// keep it open while the state is followed.
    /// </para>
    /// </remarks>
    /// <exception cref="StageLinQException">
    /// the device has no state map or sent too large a message
    /// </exception>
    public static async Task FollowAsync(
        DeviceInfo device,
        byte[] token,
        Action<string, StateValue> value,
        CancellationToken cancel,
        TimeSpan? answerWithin = null
    )
    {
        // Linked to the caller's token and timed out after answerWithin (five seconds by default).
        // A timeout surfaces to the caller as OperationCanceledException, because the catch below
        // swallows cancellation only when the caller asked for it.
        using var answering = CancellationTokenSource.CreateLinkedTokenSource(
            cancel
        );
        answering.CancelAfter(answerWithin ?? AnswerWithin);
        using var main = new TcpClient();
        await main.ConnectAsync(device.Address, device.Port, answering.Token);
        var mainStream = main.GetStream();
        await mainStream.WriteAsync(
            ServicesRequest(token),
            answering.Token
        );
        var port = await StateMapPortAsync(mainStream, answering.Token) ??
            throw new StageLinQException(device.Name + " has no StateMap.");
        // A separate source linked only to the caller's token. The keep-alive therefore outlives
        // the answering timeout, and the finally block can stop it without cancelling the caller.
        using var keeping =
            CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var keep = KeepAsync(
            mainStream,
            Reference(token, device.Token),
            keeping.Token
        );
        // If the device closes the state connection, ReadExactlyAsync throws EndOfStreamException
        // and following simply ends, as it does on the caller's own cancellation.
        try
        {
            using var state = new TcpClient();
            await state.ConnectAsync(device.Address, port, answering.Token);
            var stream = state.GetStream();
            var own = (ushort) ((System.Net.IPEndPoint)
                    state.Client.LocalEndPoint!).Port;
            // From here on the writes and reads use only the caller's token, so the answering
            // timeout no longer applies once the state connection is up.
            await stream.WriteAsync(
                StateMapAnnouncement(token, own),
                cancel
            );
            foreach (var path in Paths)
                await stream.WriteAsync(Subscription(path), cancel);
            while (!cancel.IsCancellationRequested)
            {
                // Each message is a big-endian 32-bit length followed by that many bytes. An
                // oversized length throws before any buffer is allocated.
                var size = await UInt(stream, cancel);
                if (size > MessageMax)
                    throw new StageLinQException(
                        $"{device.Name} sent a message of {size} bytes."
                    );
                // Messages that Value cannot decode yield null and are skipped.
                if (Value(await Read(stream, ToInt32(size), cancel)) is
                        var (name, stateValue))
                    value(name, stateValue);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (EndOfStreamException)
        {
        }
        finally
        {
            // Cancelling and then awaiting the keep-alive ensures it has stopped writing before
            // main is disposed at the end of the method.
            await keeping.CancelAsync();
            await keep;
        }
    }

    /// <summary>
    /// Each message begins with a 32-bit id. Id 0 is rebuilt in wire form (16 bytes, a
    /// length-prefixed name, 2 bytes) and parsed by Service. Id 2 has 16 bytes skipped. Id 1 has 40
    /// bytes read and ends the search, and any other id ends it at once. The result is null if no
    /// StateMap was seen.
    /// </summary>
    private static async Task<ushort?> StateMapPortAsync(
        NetworkStream main,
        CancellationToken cancel
    )
    {
        ushort? port = null;
        while (true)
        {
            switch (await UInt(main, cancel))
            {
                case 0:
                {
                    var token = await Read(main, 16, cancel);
                    var name = await TextBytes(main, cancel);
                    var number = await Read(main, 2, cancel);
                    var message = new byte[
                        token.Length + name.Length + number.Length
                    ];
                    var position = 0;
                    token.CopyTo(message, position);
                    position += token.Length;
                    name.CopyTo(message, position);
                    position += name.Length;
                    number.CopyTo(message, position);
                    // If StateMap is offered more than once, the last port read wins.
                    if (Service(message) is var (service, servicePort) &&
                            service == "StateMap")
                        port = servicePort;
                    break;
                }
                case 2:
                    await Read(main, 16, cancel);
                    break;
                case 1:
                    await Read(main, 40, cancel);
                    return port;
                default:
                    return port;
            }
        }
    }

    /// <summary>
    /// Any cancellation, I/O failure or disposal ends the loop silently, so a dropped main
    /// connection does not fault FollowAsync.
    /// </summary>
    private static async Task KeepAsync(
        NetworkStream stream,
        byte[] reference,
        CancellationToken cancel
    )
    {
        try
        {
            while (true)
            {
                await Task.Delay(KeepEvery, cancel);
                await stream.WriteAsync(reference, cancel);
            }
        }
        catch (Exception exception) when
            (exception is OperationCanceledException or IOException
            or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the stream ends before n bytes have arrived.
    /// </summary>
    private static async Task<byte[]> Read(
        NetworkStream stream,
        int n,
        CancellationToken cancel
    )
    {
        var buffer = new byte[n];
        await stream.ReadExactlyAsync(buffer, cancel);
        return buffer;
    }

    private static async Task<uint> UInt(
        NetworkStream stream,
        CancellationToken cancel
    )
    {
        return BinaryPrimitives.ReadUInt32BigEndian(
            await Read(stream, 4, cancel)
        );
    }

    /// <summary>
    /// Returns the 4-byte length prefix together with the text, so the caller can reassemble the
    /// message exactly as it was sent. An oversized length throws before the text is read.
    /// </summary>
    private static async Task<byte[]> TextBytes(
        NetworkStream stream,
        CancellationToken cancel
    )
    {
        var count = await Read(stream, 4, cancel);
        var length = BinaryPrimitives.ReadUInt32BigEndian(count);
        if (length > ServiceNameMax)
            throw new StageLinQException(
                $"A service's name of {length} bytes."
            );
        var text = await Read(stream, ToInt32(length), cancel);
        var buffer = new byte[count.Length + text.Length];
        var position = 0;
        count.CopyTo(buffer, position);
        position += count.Length;
        text.CopyTo(buffer, position);
        return buffer;
    }

    private static
        readonly TimeSpan KeepEvery = TimeSpan.FromMilliseconds(250);

    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(5);
}
