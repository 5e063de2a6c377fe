/*
 * Plays a paired phone directly against the relay. Join accepts the pairing code, sending a fresh
 * P-256 public key, and keeps the returned token and its only pair. It then asks for a challenge,
 * signs its text, and opens the WebSocket with the token, challenge id and signature as headers.
 * Request encrypts an rpc.request for the pair's peer, sends it, and reads frames until the
 * rpc.result with the same request id arrives. HTTPS and WSS connections accept only certificates
 * whose thumbprint appears in the services' certificate bundle.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Talritor.Bridge;

namespace Agent.Tests.Harness;

/// <summary>
/// A phone joined to an agent with its pairing code through the relay stand-in, speaking the
/// envelope protocol itself, so a test can send the agent what a paired device may send.
/// </summary>
public sealed class Peer : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// This device's identity key. Join sends its public half, signs the challenge with it, and
    /// Request derives the pair secret from its private half.
    /// </summary>
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ClientWebSocket socket = new();
    readonly HttpClient http;
    string deviceId = "";
    PairView pair = null!;

    Peer()
    {
        var trusted = new X509Certificate2Collection();
        trusted.ImportFromPemFile(Services.CertificateBundle);
        // A certificate is accepted only if its thumbprint equals one in the bundle. A null
        // certificate, or one that is not an X509Certificate2, compares against a null thumbprint.
        bool Trust(X509Certificate? certificate) => trusted.Any(c => c.Thumbprint == (certificate as X509Certificate2)?.Thumbprint);
        http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => Trust(certificate) }) { BaseAddress = new(Services.Relay) };
        socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, _) => Trust(certificate);
    }

    public static async Task<Peer> Join(string code)
    {
        var peer = new Peer();
        var session = await peer.Post<SessionView>("/v1/pairing/accept", new { code, deviceName = "Phone", platform = "android", publicKey = Convert.ToBase64String(peer.key.ExportSubjectPublicKeyInfo()) });
        peer.deviceId = session.DeviceId;
        peer.http.DefaultRequestHeaders.Authorization = new("Bearer", session.Token);
        // Single throws unless the account has exactly one pair.
        peer.pair = (await peer.http.GetFromJsonAsync<PairView[]>("/v1/pairs", Json))!.Single();
        var challenge = await peer.Post<ChallengeView>("/v1/connection/challenge", new { });
        peer.socket.Options.SetRequestHeader("Authorization", "Bearer " + session.Token);
        peer.socket.Options.SetRequestHeader("X-Bridge-Challenge", challenge.Id);
        // Signs the UTF-8 bytes of the challenge text with SHA-256, in DER form, as a header of
        // the upgrade request.
        peer.socket.Options.SetRequestHeader("X-Bridge-Signature", Convert.ToBase64String(peer.key.SignData(Encoding.UTF8.GetBytes(challenge.SigningText), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        await peer.socket.ConnectAsync(new(Services.Relay.Replace("https://", "wss://") + "/v1/ws"), CancellationToken.None);
        return peer;
    }

    async Task<T> Post<T>(string path, object body)
    {
        using var response = await http.PostAsJsonAsync(path, body, Json);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>Sends an rpc.request to the paired agent and returns its rpc.result (with result or error).</summary>
    public async Task<JsonElement> Request(string method, object parameters)
    {
        var requestId = Crypto.Id();
        // Derived again on every request from this peer's private key and the pair's peer public
        // key and id.
        var secret = Crypto.PairKey(key.ExportParameters(true), pair.PeerPublicKey, pair.Id);
        var envelope = Crypto.Encrypt(secret, deviceId, pair.PeerId, JsonSerializer.Serialize(new { type = "rpc.request", requestId, method, @params = parameters }, Json));
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, Json), WebSocketMessageType.Text, true, CancellationToken.None);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Fragments of one message are collected into a 1 MiB buffer until EndOfMessage.
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            var length = 0;
            ValueWebSocketReceiveResult part;
            do { part = await socket.ReceiveAsync(buffer.AsMemory(length), timeout.Token); length += part.Count; } while (!part.EndOfMessage);
            var message = JsonSerializer.Deserialize<JsonElement>(buffer.AsSpan(0, length));
            // Frames with a top-level type are relay messages and are skipped. Everything else is
            // read as an encrypted envelope.
            if (message.TryGetProperty("type", out _)) continue;
            var answer = JsonSerializer.Deserialize<JsonElement>(Crypto.Decrypt(secret, message.Deserialize<Envelope>(Json)!));
            // Other decrypted messages are discarded, and receiving continues until the matching
            // result arrives or the 60 s token cancels.
            if (answer.GetProperty("type").GetString() == "rpc.result" && answer.GetProperty("requestId").GetString() == requestId) return answer;
        }
    }

    public void Dispose()
    {
        // Abort closes the socket without a close handshake.
        socket.Abort();
        socket.Dispose();
        http.Dispose();
        key.Dispose();
    }
}
