/*
 * Connects this device to a relay service and exchanges end-to-end encrypted messages with paired
 * peers. Enroll and Unlock sign server challenges to obtain a bearer session, then Open loads the
 * pair list and starts a reconnecting WebSocket loop. Incoming envelopes are filtered by recipient
 * and replay receipts, decrypted with a per-pair key, reassembled by Payloads and handed to the
 * Message callback. Send splits, encrypts and writes outgoing values under a one-at-a-time lock. A
 * 401/403 on the session, or Lock, tears all of this down through Invalidate. ChatInput separately
 * validates chat text and attachments and stores attachments as content-named files.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;

namespace Talritor.Bridge.Agent;

/// <summary>
/// state supplies settings, the identity key and signing; emit receives named events ("state",
/// "relay.error", "connection.error") with a payload.
/// </summary>
public sealed class BridgeClient(LocalState state, Action<string, object?> emit)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Maps quiet envelope ids to their expiry. Entries are removed when a matching relay.error
    /// arrives, or pruned once expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> quietEnvelopes = new();
    /// <summary>
    /// Read and written through Interlocked so concurrent Send calls can throttle pruning without
    /// taking a lock.
    /// </summary>
    private long lastQuietPrune;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private SessionView? session;
    private ClientWebSocket? socket;
    private CancellationTokenSource? connection;
    /// <summary>
    /// Serializes SendAsync calls, because ClientWebSocket allows only one send in flight at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim send = new(1, 1);
    private List<PairView> pairs = [];
    /// <summary>
    /// Envelope id to expiry, used to drop replayed envelopes. It is touched only by the Receive
    /// loop and is capped at 4096 live entries.
    /// </summary>
    private readonly Dictionary<string, long> received = [];
    private readonly Payloads payloads = new();
    public Func<JsonElement, PairView, Task>? Message { get; set; }
    public Action? Invalidated { get; set; }
    /// <summary>
    /// A null session makes the lifted comparison false, so there is no session and no unlock.
    /// </summary>
    public bool Unlocked => session?.ExpiresAt > Crypto.Now;
    public IReadOnlyList<PairView> Pairs => pairs;

    /// <summary>
    /// The URL is Relay plus path. An explicit token (such as an account token) overrides the
    /// session token. Error bodies may carry an "error" string that replaces the generic message.
    /// </summary>
    public async Task<T> Api<T>(string method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(new(method), state.Settings.Relay + path);
        if ((token ?? session?.Token) is { } bearer)
            request.Headers.Authorization = new("Bearer", bearer);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // Only session-token requests invalidate, so a rejected account-token call during
            // enrollment does not drop an existing session.
            if (token is null && session is not null && response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                Invalidate();
            var message = $"服务请求失败（{(int)response.StatusCode}）。";
            try
            {
                // A non-JSON error body throws JsonException here and leaves the generic status
                // message in place.
                var error = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (error.TryGetProperty("error", out var errorMessage)) message = errorMessage.GetString() ?? message;
            }
            catch (JsonException) { }
            throw new BridgeApiException((int)response.StatusCode, message);
        }
        // A body that deserializes to null, such as the literal null, is reported as an empty
        // response.
        return await response.Content.ReadFromJsonAsync<T>(Json) ?? throw new InvalidOperationException("服务响应为空。");
    }

    /// <summary>
    /// Account login gets six minutes. The challenge and completion requests use the account token,
    /// and the device key signs the challenge text. DeviceId is saved before Open so it persists
    /// even if connecting fails.
    /// </summary>
    public async Task<object> Enroll(string password)
    {
        using var authentication = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        var account = await AccountLogin.Login(authentication.Token);
        var challenge = await Api<ChallengeView>("POST", "/v1/enrollment/challenge", new { deviceName = state.Settings.DeviceName, platform = "windows", publicKey = state.PublicKey }, account);
        var result = await Api<SessionView>("POST", "/v1/enrollment/complete", new { challengeId = challenge.Id, signature = state.Sign(challenge.SigningText), password }, account);
        state.Settings.DeviceId = result.DeviceId;
        state.Save();
        await Open(result);
        return Status();
    }

    /// <summary>
    /// The challenge request uses the current session token if there is one, otherwise no token.
    /// With biometric unlock the signature comes from Hello and the password is sent as null.
    /// </summary>
    public async Task<object> Unlock(string password, bool biometric)
    {
        if (state.Settings.DeviceId == "") throw new InvalidOperationException("请先登录 Account 并绑定此电脑。");
        var challenge = await Api<ChallengeView>("POST", "/v1/unlock/challenge", new { deviceId = state.Settings.DeviceId });
        var signature = biometric
            ? await Hello.Sign(state.Settings.DeviceId, challenge.SigningText)
            : state.Sign(challenge.SigningText);
        var result = await Api<SessionView>("POST", "/v1/unlock", new
        {
            challengeId = challenge.Id, signature, method = biometric ? "biometric" : "password", password = biometric ? null : password
        });
        await Open(result);
        return Status();
    }

    public async Task<object> EnableHello(string password)
    {
        RequireUnlocked();
        // create: true lets Hello make the key if none exists for this device id.
        var publicKey = await Hello.PublicKey(state.Settings.DeviceId, create: true);
        var challenge = await Api<ChallengeView>("POST", "/v1/unlock/challenge", new { deviceId = state.Settings.DeviceId });
        // Appending the Hello key's hash binds that key to the challenge, and both the device key
        // and the Hello key sign the same extended text.
        var signingText = challenge.SigningText + "\nbiometric-key:" + Crypto.Hash(publicKey);
        var signature = state.Sign(signingText);
        var biometricSignature = await Hello.Sign(state.Settings.DeviceId, signingText);
        return await Api<JsonElement>("POST", "/v1/device/biometric", new { challengeId = challenge.Id, signature, publicKey, biometricSignature, password });
    }

    /// <summary>
    /// connected reflects only the current socket's state, so it can be false while the reconnect
    /// loop waits.
    /// </summary>
    public object Status() => new
    {
        unlocked = Unlocked, connected = socket?.State == WebSocketState.Open, deviceId = state.Settings.DeviceId,
        publicKey = state.PublicKey, fingerprint = Crypto.Hash(state.PublicKey), relay = state.Settings.Relay, workspace = state.Settings.Workspace,
        role = state.Settings.DeviceRole, targetDeviceId = state.Settings.TargetDeviceId, expiresAt = session?.ExpiresAt, pairs
    };

    public void RequireUnlocked()
    {
        if (!Unlocked) throw new InvalidOperationException("请先解锁程序。");
    }

    /// <summary>
    /// The role is refreshed first. A 404 from the access endpoint is tolerated and keeps the
    /// stored role, unless that role is controller. Peers are pinned before the list is replaced
    /// and a state event is emitted.
    /// </summary>
    public async Task RefreshPairs()
    {
        RequireUnlocked();
        try
        {
            var access = await Api<JsonElement>("GET", "/v1/device/access");
            state.Settings.DeviceRole = access.GetProperty("role").GetString();
        }
        catch (BridgeApiException exception) when (exception.StatusCode == 404)
        {
            if (state.Settings.DeviceRole == "controller")
                throw new InvalidOperationException("中转服务尚未升级，不支持 PC 控制端。");
        }
        var updated = await Api<List<PairView>>("GET", "/v1/pairs");
        state.PinPeers(updated);
        pairs = updated;
        emit("state", Status());
    }

    /// <summary>
    /// An existing session is locked first, which also clears pairs and cancels the old loop. The
    /// new session must be set before RefreshPairs, whose RequireUnlocked and Api calls need it.
    /// The loop is started without awaiting it.
    /// </summary>
    private async Task Open(SessionView s)
    {
        if (session is not null) await Lock();
        connection?.Cancel();
        socket?.Abort();
        session = s;
        connection = new();
        await RefreshPairs();
        _ = ConnectionLoop(connection.Token);
    }

    private async Task Connect(CancellationToken ct)
    {
        RequireUnlocked();
        // Each connection needs a fresh challenge. Its signature goes in the handshake headers
        // next to the bearer token.
        var challenge = await Api<ChallengeView>("POST", "/v1/connection/challenge", new { });
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + session!.Token);
        ws.Options.SetRequestHeader("X-Bridge-Challenge", challenge.Id);
        ws.Options.SetRequestHeader("X-Bridge-Signature", state.Sign(challenge.SigningText));
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Assigned before connecting so Invalidate can abort a handshake that is still pending.
        socket = ws;
        try { await ws.ConnectAsync(new(state.Settings.Relay.Replace("https://", "wss://", StringComparison.Ordinal) + "/v1/ws"), ct); }
        catch { ws.Dispose(); throw; }
        emit("state", Status());
        await Receive(ws, ct);
    }

    /// <summary>
    /// Reads whole messages in 16 KiB reads until the socket closes, the token is cancelled or a
    /// listed exception ends the loop. Each message is either a relay error or an encrypted
    /// envelope.
    /// </summary>
    private async Task Receive(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            var buffer = new byte[16 * 1024];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var data = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // The limit is per reassembled message, so a message over 512 KiB ends the
                    // whole connection rather than being skipped.
                    if (data.Length + result.Count > 512 * 1024) throw new InvalidOperationException("消息过大。");
                    data.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                var response = JsonSerializer.Deserialize<JsonElement>(data.ToArray(), Json);
                if (response.TryGetProperty("type", out var responseType) && responseType.GetString() == "relay.error")
                {
                    // Errors for quiet envelopes sent by this client are dropped;
                    // all other relay errors are surfaced.
                    if (response.TryGetProperty("id", out var relayedEnvelopeId) &&
                        quietEnvelopes.TryRemove(relayedEnvelopeId.GetString() ?? "", out _))
                        continue;
                    emit("relay.error", response);
                    continue;
                }
                var envelope = JsonSerializer.Deserialize<Envelope>(response, Json)!;
                // Envelopes addressed to another device, or whose id is already in received, are
                // ignored before any decryption.
                if (envelope.To != state.Settings.DeviceId || received.ContainsKey(envelope.Id)) continue;
                var pair = pairs.SingleOrDefault(x => x.PeerId == envelope.From);
                // An unknown sender triggers one pair refresh. A sender still unknown afterwards
                // is ignored.
                if (pair is null) { await RefreshPairs(); pair = pairs.SingleOrDefault(x => x.PeerId == envelope.From); }
                if (pair is null) continue;
                // The pair key is derived for each envelope and zeroed right after decryption. A
                // failed decryption throws CryptographicException and ends the connection.
                var key = Crypto.PairKey(state.Identity.ExportParameters(true), pair.PeerPublicKey, pair.Id);
                string plaintext;
                try { plaintext = Crypto.Decrypt(key, envelope); }
                finally { CryptographicOperations.ZeroMemory(key); }
                // Expired receipts are pruned before the cap check. When 4096 unexpired receipts
                // remain, new envelopes are decrypted and then dropped.
                foreach (var oldReceipt in received.Where(x => x.Value < Crypto.Now).Select(x => x.Key).ToArray())
                    received.Remove(oldReceipt);
                if (received.Count >= 4096) continue;
                received[envelope.Id] = envelope.ExpiresAt;
                // Accept returns null until every chunk of that sender's payload has arrived.
                var complete = payloads.Accept(envelope.From, plaintext);
                if (complete is not null && Message is not null)
                    await Message(JsonSerializer.Deserialize<JsonElement>(complete, Json), pair);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException
            or InvalidOperationException or CryptographicException or JsonException)
        {
            // Cancellation means a deliberate shutdown, so no error is reported. Cryptographic
            // failures get a fixed message instead of the exception text. Other exception types
            // escape to ConnectionLoop.
            if (!ct.IsCancellationRequested)
                emit("connection.error", new { reason = exception is CryptographicException ? "消息验证失败。" : exception.Message });
        }
        finally { ws.Abort(); ws.Dispose(); emit("state", Status()); }
    }

    /// <summary>
    /// Reconnects three seconds after each ended or failed connection, stopping once cancelled or
    /// once the session expires.
    /// </summary>
    private async Task ConnectionLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && Unlocked)
        {
            try { await Connect(ct); }
            catch (Exception exception)
            {
                if (!ct.IsCancellationRequested) emit("connection.error", new { reason = exception.Message });
            }
            if (ct.IsCancellationRequested || !Unlocked) break;
            try { await Task.Delay(3000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The peer must already be in pairs. The serialized value is split into chunks and each chunk
    /// becomes its own envelope. The socket is checked per chunk, so a drop partway through throws
    /// after earlier chunks were sent.
    /// </summary>
    public async Task Send(string peerId, object value, bool quiet = false)
    {
        RequireUnlocked();
        var pair = pairs.SingleOrDefault(x => x.PeerId == peerId) ?? throw new InvalidOperationException("请先绑定目标设备。");
        var key = Crypto.PairKey(state.Identity.ExportParameters(true), pair.PeerPublicKey, pair.Id);
        try
        {
            foreach (var text in Payloads.Split(JsonSerializer.Serialize(value, Json)))
            {
            var envelope = Crypto.Encrypt(key, state.Settings.DeviceId, peerId, text);
            if (quiet)
            {
                // Remember quiet envelope IDs so that relay errors for them are not surfaced.
                quietEnvelopes[envelope.Id] = envelope.ExpiresAt;
                // Pruning runs at most once per 30 Crypto.Now units, using the throttle timestamp
                // shared across Send calls.
                if (Crypto.Now - Interlocked.Read(ref lastQuietPrune) >= 30)
                {
                    Interlocked.Exchange(ref lastQuietPrune, Crypto.Now);
                    foreach (var old in quietEnvelopes.Where(x => x.Value < Crypto.Now).ToArray())
                        quietEnvelopes.TryRemove(old.Key, out _);
                }
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
            if (socket?.State != WebSocketState.Open) throw new InvalidOperationException("中转连接未建立。");
            await send.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { send.Release(); }
        }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Works from a snapshot of pairs and sends quietly. Per-peer InvalidOperationException, which
    /// includes BridgeApiException and a closed socket, is ignored so the other peers still receive
    /// the value.
    /// </summary>
    public async Task Broadcast(object value)
    {
        foreach (var pair in pairs.ToArray())
        {
            try { await Send(pair.PeerId, value, quiet: true); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The callback runs first. Then partial payloads and quiet ids are cleared, the loop is
    /// cancelled and the socket aborted before session and pairs are dropped. Replay receipts in
    /// received are kept.
    /// </summary>
    private void Invalidate()
    {
        Invalidated?.Invoke();
        quietEnvelopes.Clear();
        payloads.Clear();
        connection?.Cancel();
        socket?.Abort();
        session = null;
        pairs = [];
        emit("state", Status());
    }

    /// <summary>
    /// The server-side lock is best effort. The listed failures are ignored, and local state is
    /// always invalidated.
    /// </summary>
    public async Task Lock()
    {
        try
        {
            if (session is not null) await Api<JsonElement>("POST", "/v1/lock", new { });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or OperationCanceledException) { }
        finally { Invalidate(); }
    }

    /// <summary>
    /// A successful password change locks the program, so it must be unlocked again. If the change
    /// fails, no lock happens.
    /// </summary>
    public async Task<object> ChangePassword(string oldPassword, string newPassword)
    {
        var result = await Api<JsonElement>("POST", "/v1/password", new { oldPassword, newPassword });
        await Lock();
        return result;
    }
}

public static class ChatInput
{
    public const int MaxFile = 6 * 1024 * 1024;
    public const int MaxTotal = 8 * 1024 * 1024;
    /// <summary>
    /// Returns text and attachment items. Limits are 64000 characters of text and eight
    /// attachments. Every attachment is validated before any file is written.
    /// </summary>
    public static async Task<JsonArray> Build(JsonObject p, string directory)
    {
        var text = p["text"]?.GetValue<string>() ?? "";
        if (text.Length > 64_000) throw new InvalidOperationException("消息不能超过 64000 字符。");
        var input = new JsonArray();
        if (!string.IsNullOrWhiteSpace(text)) input.Add(new JsonObject { ["type"] = "text", ["text"] = text });
        if (p["attachments"] is JsonArray attachments)
        {
            if (attachments.Count > 8) throw new InvalidOperationException("每条消息最多 8 个附件。");
            var total = 0;
            var files = new List<(string name, string extension, byte[] bytes, bool image)>();
            foreach (var raw in attachments.OfType<JsonObject>())
            {
                var encoded = raw["contentBase64"]?.GetValue<string>() ?? "";
                // Checking the encoded length first bounds memory. An 8 MiB base64 string decodes
                // to at most 6 MiB (8 × 3/4).
                if (encoded.Length > MaxTotal) throw new InvalidOperationException("单个附件上限 6 MiB。");
                byte[] bytes;
                try { bytes = Convert.FromBase64String(encoded); }
                catch (FormatException) { throw new InvalidOperationException("附件编码无效。"); }
                total += bytes.Length;
                // total accumulates across attachments. Two 5 MiB files fail on the second,
                // because 10 MiB exceeds the 8 MiB total.
                if (bytes.Length is <= 0 or > MaxFile || total > MaxTotal)
                    throw new InvalidOperationException("附件不能为空，单个上限 6 MiB，总计上限 8 MiB。");
                // Backslashes become slashes so GetFileName strips both separator styles. Control
                // characters are removed and the name is cut to 120 characters.
                var name = Path.GetFileName((raw["name"]?.GetValue<string>() ?? "attachment").Replace('\\', '/'));
                name = new(name.Where(c => !char.IsControl(c)).Take(120).ToArray());
                var extension = Path.GetExtension(name).ToLowerInvariant();
                // A dot plus up to 11 ASCII letters or digits is kept. "a.tar.gz" keeps ".gz",
                // "a.p-d" becomes ".bin", and a name without an extension keeps "".
                if (extension.Length > 12 || extension.Skip(1).Any(c => !char.IsAsciiLetterOrDigit(c))) extension = ".bin";
                var image = (raw["mime"]?.GetValue<string>() ?? "")
                    .StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                // A declared image/ MIME type makes the file's leading bytes decide the extension.
                // Unrecognized bytes are rejected instead of being stored.
                if (image)
                {
                    extension = ImageExtension(bytes);
                    if (extension == "") throw new InvalidOperationException("图片格式无效，支持 PNG、JPEG、GIF、WebP。");
                }
                files.Add((name, extension, bytes, image));
            }
            Directory.CreateDirectory(directory);
            // The directory itself must not be a reparse point, since every file is written inside
            // it.
            if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidOperationException("附件目录不能是链接。");
            foreach (var f in files)
            {
                // Files are named by the SHA-256 of their content, so identical attachments reuse
                // one file.
                var path = Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(f.bytes)) + f.extension);
                // An existing reparse-point target is rejected rather than followed.
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidOperationException("附件路径不能是链接。");
                if (!File.Exists(path))
                {
                    // CreateNew throws if the file appears between the existence check and this
                    // call, instead of overwriting it.
                    await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await stream.WriteAsync(f.bytes);
                }
                // Each attachment is described to the model as text with its name, stored path and
                // size. Images also get a localImage item.
                input.Add(new JsonObject { ["type"] = "text", ["text"] = "[用户附件] " + JsonSerializer.Serialize(new { name = f.name, path, bytes = f.bytes.Length }) });
                if (f.image) input.Add(new JsonObject { ["type"] = "localImage", ["path"] = path });
            }
        }
        // Whitespace-only text adds no item, so whitespace with no attachments is rejected.
        if (input.Count == 0) throw new InvalidOperationException("请输入消息或添加附件。");
        return input;
    }
    /// <summary>
    /// Chooses the extension from the leading signature bytes it compares, returning "" when none
    /// match.
    /// </summary>
    private static string ImageExtension(byte[] b) => b.Length >= 8 && b.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? ".png"
        : b.Length >= 3 && b[0] == 255 && b[1] == 216 && b[2] == 255 ? ".jpg"
        : b.Length >= 6 && Encoding.ASCII.GetString(b, 0, 6) is "GIF87a" or "GIF89a" ? ".gif"
        : b.Length >= 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP" ? ".webp" : "";
}
/// <summary>
/// Derives from InvalidOperationException, so catch blocks for that type in Receive, Broadcast and
/// Lock also catch API errors.
/// </summary>
public sealed class BridgeApiException(int statusCode, string message) : InvalidOperationException(message)
{
    public int StatusCode { get; } = statusCode;
}
