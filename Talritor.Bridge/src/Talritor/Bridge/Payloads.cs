/*
 * Splits outgoing text messages over 128 KiB into base64 JSON chunks of 64 KiB each, and
 * reassembles incoming chunks per peer and transfer id. Split is static and keeps no state. Accept
 * passes non-chunk messages through unchanged and buffers chunks in a shared dictionary under a
 * lock, returning null until the last part arrives. Clear drops every partial transfer.
 */
using System.Text;
using System.Text.Json;

namespace Talritor.Bridge;

public sealed class Payloads
{
    /// <summary>
    /// Cap in UTF-8 bytes, applied both to a whole outgoing message and to the running total of a
    /// reassembled transfer.
    /// </summary>
    public const int Maximum = 16 * 1024 * 1024;
    readonly Dictionary<string, Transfer> incoming = [];
    readonly object gate = new();
    sealed class Transfer
    {
        /// <summary>
        /// The expiry is set 60 Crypto.Now units after the first chunk, and stale transfers are
        /// pruned at the start of the next Accept call.
        /// </summary>
        public Transfer(int count) { Parts = new byte[count][]; Expires = Crypto.Now + 60; }
        public byte[][] Parts { get; }
        public long Expires { get; }
        public int Bytes, Received;
    }
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static IEnumerable<string> Split(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > Maximum) throw new InvalidOperationException("响应超过 16 MiB，请减少历史记录或文件读取范围。");
        if (bytes.Length <= 128 * 1024)
        {
            yield return value;
            yield break;
        }
        const int size = 64 * 1024;
        var transferId = Crypto.Id();
        // Ceiling division: a 200,000-byte message gives (200000 + 65535) / 65536 = 4 chunks, and
        // the last one holds 200000 - 196608 = 3,392 bytes.
        var count = (bytes.Length + size - 1) / size;
        for (var index = 0; index < count; index++)
            yield return JsonSerializer.Serialize(new
            {
                type = "transport.chunk",
                transferId,
                index,
                count,
                data = Convert.ToBase64String(bytes, index * size, Math.Min(size, bytes.Length - index * size))
            }, Json);
    }
    public string? Accept(string peer, string value)
    {
        using var document = JsonDocument.Parse(value);
        var root = document.RootElement;
        // A message without a chunk type is returned as is, so the caller treats it as a normal
        // message.
        if (!root.TryGetProperty("type", out var type) || type.GetString() != "transport.chunk") return value;
        lock (gate)
        {
            foreach (var expired in incoming.Where(x => x.Value.Expires < Crypto.Now).Select(x => x.Key).ToArray()) incoming.Remove(expired);
            var transferId = root.GetProperty("transferId").GetString()!;
            var index = root.GetProperty("index").GetInt32();
            var count = root.GetProperty("count").GetInt32();
            // At most 256 chunks of 64 KiB fits the 16 MiB Maximum, and the transfer id only has
            // to be 32 characters long.
            if (transferId.Length != 32 || count is < 1 or > 256 || index is < 0 || index >= count) throw new InvalidOperationException("分段消息无效。");
            // The peer is part of the key, so two peers that use the same transfer id keep their
            // parts apart.
            var key = peer + ":" + transferId;
            if (!incoming.TryGetValue(key, out var transfer))
            {
                if (incoming.Count >= 8) throw new InvalidOperationException("同时传输数量过多。");
                incoming[key] = transfer = new(count);
            }
            var data = Convert.FromBase64String(root.GetProperty("data").GetString()!);
            // A duplicate index, a count that differs from the first chunk, an oversized chunk or
            // a total over Maximum discards the whole transfer, not just this chunk.
            if (data.Length > 64 * 1024 || transfer.Parts.Length != count || transfer.Parts[index] is not null || transfer.Bytes + data.Length > Maximum)
            {
                incoming.Remove(key);
                throw new InvalidOperationException("分段消息冲突。");
            }
            transfer.Parts[index] = data;
            transfer.Bytes += data.Length;
            transfer.Received++;
            // Null tells the caller that parts are still missing and more chunks must arrive
            // first.
            if (transfer.Received != count) return null;
            incoming.Remove(key);
            using var output = new MemoryStream(transfer.Bytes);
            foreach (var part in transfer.Parts) output.Write(part);
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }
    public void Clear() { lock (gate) incoming.Clear(); }
}
