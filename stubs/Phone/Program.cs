// Stands in for the paired Android phone: a device that accepts a pairing code from the agent's
// pair.invite on the relay, keeps its WebSocket, and answers each tool.request (list, read, write,
// shell) by doing it in a folder of its own, sending tool.result back encrypted with the pair key.
// Usage: Phone <relay> <code> [folder] (relay and code may come as two lines on stdin instead).
// Prints "online <deviceId>" once connected, then each message it receives as one line.
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talritor.Bridge;

// Accepts the pairing code with a fresh P-256 identity, fetches its pairs, and opens the WebSocket
// with the relay's challenge text signed by that identity. The loop joins frames into one JSON
// message. Messages with a "type" field are printed and skipped. Envelopes addressed elsewhere are
// dropped, and an unknown sender triggers one refetch of the pairs. The rest are decrypted with
// the pair key and passed to Payloads.Accept until it yields text. A tool.request's reply, success
// or error, goes back split into encrypted parts. Paths stay within the folder.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var relay = (args.Length > 0 ? args[0] : Console.ReadLine()!).TrimEnd('/');
var code = args.Length > 1 ? args[1] : Console.ReadLine()!;
var folder = Path.GetFullPath(args.Length > 2 ? args[2] : "phone");
Directory.CreateDirectory(folder);
using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var publicKey = Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo());
string Sign(string text) => Convert.ToBase64String(identity.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

using var http = new HttpClient();
async Task<T> Api<T>(string method, string path, object? body, string? token)
{
    using var request = new HttpRequestMessage(new(method), relay + path);
    if (token is not null) request.Headers.Authorization = new("Bearer", token);
    if (body is not null) request.Content = JsonContent.Create(body, options: json);
    using var response = await http.SendAsync(request);
    if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    return (await response.Content.ReadFromJsonAsync<T>(json))!;
}

var session = await Api<SessionView>("POST", "/v1/pairing/accept", new { code, deviceName = "Android phone", platform = "android", publicKey }, null);
var pairs = await Api<List<PairView>>("GET", "/v1/pairs", null, session.Token);
var challenge = await Api<ChallengeView>("POST", "/v1/connection/challenge", new { }, session.Token);
using var socket = new ClientWebSocket();
socket.Options.SetRequestHeader("Authorization", "Bearer " + session.Token);
socket.Options.SetRequestHeader("X-Bridge-Challenge", challenge.Id);
socket.Options.SetRequestHeader("X-Bridge-Signature", Sign(challenge.SigningText));
await socket.ConnectAsync(new(relay.Replace("https://", "wss://", StringComparison.Ordinal) + "/v1/ws"), CancellationToken.None);
Console.WriteLine("online " + session.DeviceId);

var payloads = new Payloads();
var buffer = new byte[64 * 1024];
while (socket.State == WebSocketState.Open)
{
    using var data = new MemoryStream();
    WebSocketReceiveResult received;
    do
    {
        received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (received.MessageType == WebSocketMessageType.Close) return;
        data.Write(buffer, 0, received.Count);
    }
    while (!received.EndOfMessage);
    var message = JsonSerializer.Deserialize<JsonElement>(data.ToArray(), json);
    if (message.TryGetProperty("type", out _)) { Console.WriteLine(message.GetRawText()); continue; }
    var envelope = message.Deserialize<Envelope>(json)!;
    if (envelope.To != session.DeviceId) continue;
    var pair = pairs.SingleOrDefault(x => x.PeerId == envelope.From);
    if (pair is null) pairs = await Api<List<PairView>>("GET", "/v1/pairs", null, session.Token);
    pair = pairs.SingleOrDefault(x => x.PeerId == envelope.From);
    if (pair is null) continue;
    var key = Crypto.PairKey(identity.ExportParameters(true), pair.PeerPublicKey, pair.Id);
    if (payloads.Accept(envelope.From, Crypto.Decrypt(key, envelope)) is not { } text) continue;
    Console.WriteLine(text);
    var request = JsonSerializer.Deserialize<JsonElement>(text, json);
    if (request.GetProperty("type").GetString() != "tool.request") continue;
    JsonObject result;
    try { result = await Run(request.GetProperty("arguments")); result["success"] = true; }
    catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or FormatException or KeyNotFoundException)
    { result = new() { ["success"] = false, ["error"] = ex.Message }; }
    result["type"] = "tool.result";
    result["requestId"] = request.GetProperty("requestId").GetString();
    foreach (var part in Payloads.Split(result.ToJsonString()))
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(Crypto.Encrypt(key, session.DeviceId, pair.PeerId, part), json), WebSocketMessageType.Text, true, CancellationToken.None);
}

string Within(string relative)
{
    var full = Path.GetFullPath(Path.Combine(folder, relative));
    if (full != folder && !full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException("Path leaves the phone folder.");
    return full;
}

async Task<JsonObject> Run(JsonElement arguments)
{
    string Arg(string name) => arguments.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
    var path = Within(Arg("path"));
    switch (Arg("operation"))
    {
        case "list":
            return new() { ["path"] = Arg("path"), ["entries"] = new JsonArray([.. new DirectoryInfo(path).EnumerateFileSystemInfos()
                .Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["directory"] = x is DirectoryInfo, ["size"] = x is FileInfo f ? f.Length : 0 })]) };
        case "read":
            var bytes = await File.ReadAllBytesAsync(path);
            return new() { ["path"] = Arg("path"), ["size"] = bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["content_base64"] = Convert.ToBase64String(bytes) };
        case "write":
            var current = File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(path))) : "";
            if (!string.Equals(current, Arg("sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(current == "" ? "The file does not exist; omit sha256 to create it." : "The file changed; read it again first.");
            var content = Convert.FromBase64String(Arg("content_base64"));
            await File.WriteAllBytesAsync(path, content);
            return new() { ["path"] = Arg("path"), ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(content)) };
        case "shell":
            var shell = new ProcessStartInfo("/bin/sh", ["-c", Arg("command")]) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(shell)!)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                return new() { ["exitCode"] = process.ExitCode, ["stdout"] = await output, ["stderr"] = await error };
            }
        default:
            throw new InvalidOperationException("Unknown operation.");
    }
}
