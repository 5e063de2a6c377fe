// Stands in for the relay server that BridgeClient, UsageMonitor and Controller call: enrollment
// of a device into an account (with the account's access token and a signature of the device
// key), the account's program password, unlock by password or biometric proof, sessions (they
// expire, and end on lock, on a password change and on revocation: 401 then), devices, pairing
// invites and pairs, the device role (host or controller), usage bindings and snapshots, and the
// WebSocket /v1/ws that carries end-to-end encrypted envelopes between paired devices. Errors are
// {"error": "..."} with a 4xx status. All state lives in memory for the life of the process.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talritor.Bridge;

static class Relay
{
    const long SessionSeconds = 8 * 3600, ChallengeSeconds = 120, InviteSeconds = 600;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly object Gate = new();
    static readonly Dictionary<string, Owner> Owners = [];
    static readonly Dictionary<string, Device> Devices = [];
    static readonly Dictionary<string, Session> Sessions = [];
    static readonly Dictionary<string, Challenge> Challenges = [];
    static readonly Dictionary<string, Invite> Invites = [];
    static readonly List<Pair> Pairs = [];
    static readonly List<UsageAccount> Usage = [];
    static readonly List<Connection> Connections = [];

    sealed class Owner { public string? PasswordHash; public int PasswordVersion = 1; }
    sealed class Device(string id, string subject, string name, string platform, string publicKey, string role)
    {
        public string Id = id, Subject = subject, Name = name, Platform = platform, PublicKey = publicKey, Role = role;
        public bool Revoked; public long LastSeen = Crypto.Now; public string? BiometricKey;
    }
    sealed record Session(string Token, string DeviceId, string Subject, int PasswordVersion, long ExpiresAt) { public bool Ended; }
    sealed record Challenge(string Id, string Purpose, string DeviceId, string Subject, string SigningText, long ExpiresAt, string? PublicKey = null, string? DeviceName = null, string? Platform = null);
    sealed record Invite(string Code, string DeviceId, long ExpiresAt);
    sealed record Pair(string Id, string First, string Second);
    sealed class UsageAccount(string id, string subject, string accountKey)
    {
        public string Id = id, Subject = subject, AccountKey = accountKey;
        public string? Email, Plan, DeviceName; public long? ReceivedAt; public UsageReport? Snapshot;
    }
    sealed record Connection(string Token, string DeviceId, WebSocket Socket) { public readonly SemaphoreSlim Sending = new(1, 1); }

    record EnrollRequest(string? DeviceName, string? Platform, string? PublicKey);
    record CompleteRequest(string? ChallengeId, string? Signature, string? Password);
    record UnlockChallengeRequest(string? DeviceId);
    record UnlockRequest(string? ChallengeId, string? Signature, string? Method, string? Password);
    record BiometricRequest(string? ChallengeId, string? Signature, string? PublicKey, string? BiometricSignature, string? Password);
    record PasswordRequest(string? OldPassword, string? NewPassword);
    record AccessRequest(string? Role, string? Code);
    record AcceptRequest(string? Code, string? DeviceName, string? Platform, string? PublicKey);

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static readonly IResult SessionEnded = Error(401, "The session has expired or ended; unlock again.");
    static readonly IResult WrongPassword = Error(400, "The program password is wrong.");
    static readonly IResult BadChallenge = Error(400, "The challenge is unknown or has expired.");
    static readonly IResult BadSignature = Error(401, "The signature does not match the device key.");
    static readonly IResult BadCode = Error(400, "The pairing code is unknown or has expired.");

    static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    static bool Live(Session session) => !session.Ended && session.ExpiresAt > Crypto.Now && !Devices[session.DeviceId].Revoked
        && Owners[session.Subject].PasswordVersion == session.PasswordVersion;

    /// <summary>Runs the handler with the caller's live session and device, or answers 401.</summary>
    static async Task<IResult> Authed(HttpRequest request, Func<Session, Device, Task<IResult>> handler)
    {
        Session? session; Device device;
        lock (Gate)
        {
            if (Bearer(request) is not { } token || !Sessions.TryGetValue(token, out session) || !Live(session)) return SessionEnded;
            device = Devices[session.DeviceId];
            device.LastSeen = Crypto.Now;
        }
        return await handler(session, device);
    }
    static Task<IResult> Authed(HttpRequest request, Func<Session, Device, IResult> handler) => Authed(request, (s, d) => Task.FromResult(handler(s, d)));

    static ChallengeView NewChallenge(string purpose, string deviceId, string subject, string? publicKey = null, string? name = null, string? platform = null)
    {
        var id = Crypto.Id();
        var expiresAt = Crypto.Now + ChallengeSeconds;
        var text = $"talritor-relay/v1\n{purpose}\n{id}\n{deviceId}\n{expiresAt}" + (publicKey is null ? "" : "\nkey:" + Crypto.Hash(publicKey));
        lock (Gate) Challenges[id] = new(id, purpose, deviceId, subject, text, expiresAt, publicKey, name, platform);
        return new(id, deviceId, text, expiresAt);
    }

    /// <summary>A challenge is good once, for its purpose, until it expires.</summary>
    static Challenge? TakeChallenge(string? id, string purpose)
    {
        lock (Gate)
            return id is not null && Challenges.Remove(id, out var challenge) && challenge.Purpose == purpose && challenge.ExpiresAt >= Crypto.Now ? challenge : null;
    }

    static Invite? TakeInvite(string? code)
    {
        lock (Gate)
            return code is not null && Invites.Remove(code.Trim().ToUpperInvariant(), out var invite) && invite.ExpiresAt >= Crypto.Now && !Devices[invite.DeviceId].Revoked ? invite : null;
    }

    static SessionView NewSession(Device device)
    {
        lock (Gate)
        {
            var session = new Session(Crypto.RandomToken(), device.Id, device.Subject, Owners[device.Subject].PasswordVersion, Crypto.Now + SessionSeconds);
            Sessions[session.Token] = session;
            return new(session.Token, session.DeviceId, session.Subject, session.PasswordVersion, session.ExpiresAt);
        }
    }

    static Device AddDevice(string subject, string name, string platform, string publicKey, string role)
    {
        var device = new Device(Crypto.Id(), subject, name, platform, publicKey, role);
        lock (Gate) Devices[device.Id] = device;
        return device;
    }

    static void AddPair(string first, string second)
    {
        lock (Gate)
            if (!Pairs.Any(p => p.First == first && p.Second == second || p.First == second && p.Second == first)) Pairs.Add(new(Crypto.Id(), first, second));
    }

    /// <summary>Closes the sockets whose session is no longer live; their agent learns it with a 401 when it reconnects.</summary>
    static void DropEnded()
    {
        Connection[] ended;
        lock (Gate) ended = Connections.Where(c => !Live(Sessions[c.Token])).ToArray();
        foreach (var connection in ended) _ = Close(connection);
    }

    static async Task Close(Connection connection)
    {
        await connection.Sending.WaitAsync();
        try { await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "The session has ended.", CancellationToken.None); }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { connection.Sending.Release(); }
    }

    static PairView View(Pair pair, string own)
    {
        var peer = Devices[pair.First == own ? pair.Second : pair.First];
        return new(pair.Id, peer.Id, peer.Name, peer.Platform, peer.PublicKey, peer.Role);
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/enrollment/challenge", (HttpRequest request, EnrollRequest body) =>
        {
            if (Account.Subject(Bearer(request)) is not { } subject) return Error(401, "Sign in to the account again.");
            if (body.PublicKey is null || !Crypto.IsP256(body.PublicKey)) return Error(400, "The device key must be a P-256 public key.");
            return Results.Json(NewChallenge("enroll", Crypto.Id(), subject, body.PublicKey, body.DeviceName, body.Platform));
        });

        app.MapPost("/v1/enrollment/complete", async (HttpRequest request, CompleteRequest body) =>
        {
            if (Account.Subject(Bearer(request)) is not { } subject) return Error(401, "Sign in to the account again.");
            if (TakeChallenge(body.ChallengeId, "enroll") is not { } challenge || challenge.Subject != subject) return BadChallenge;
            if (!Crypto.Verify(challenge.PublicKey!, challenge.SigningText, body.Signature ?? "")) return BadSignature;
            Owner owner;
            lock (Gate) owner = Owners.TryGetValue(subject, out var known) ? known : Owners[subject] = new();
            // The first device sets the account's program password; every later one must give it.
            if (owner.PasswordHash is { } hash)
            {
                if (!await Crypto.CheckPassword(body.Password ?? "", hash)) return WrongPassword;
            }
            else
            {
                try { var created = await Crypto.PasswordHash(body.Password ?? ""); lock (Gate) owner.PasswordHash ??= created; }
                catch (ArgumentException exception) { return Error(400, exception.Message); }
            }
            var device = AddDevice(subject, challenge.DeviceName is { Length: > 0 } name ? name : "PC", challenge.Platform ?? "windows", challenge.PublicKey!, "host");
            return Results.Json(NewSession(device));
        });

        app.MapPost("/v1/unlock/challenge", (UnlockChallengeRequest body) =>
        {
            Device? device;
            lock (Gate) Devices.TryGetValue(body.DeviceId ?? "", out device);
            if (device is null || device.Revoked) return Error(403, "This device is not enrolled or has been revoked.");
            return Results.Json(NewChallenge("unlock", device.Id, device.Subject));
        });

        app.MapPost("/v1/unlock", async (UnlockRequest body) =>
        {
            if (TakeChallenge(body.ChallengeId, "unlock") is not { } challenge) return BadChallenge;
            Device device; Owner owner;
            lock (Gate) { device = Devices[challenge.DeviceId]; owner = Owners[device.Subject]; }
            if (device.Revoked) return Error(403, "This device has been revoked.");
            if (body.Method == "biometric")
            {
                if (device.BiometricKey is null) return Error(400, "Biometric unlock is not enabled on this device.");
                if (!BiometricProof.Verify(device.BiometricKey, challenge.SigningText, body.Signature ?? "")) return Error(401, "The biometric proof is not valid.");
            }
            else
            {
                if (!Crypto.Verify(device.PublicKey, challenge.SigningText, body.Signature ?? "")) return BadSignature;
                if (!await Crypto.CheckPassword(body.Password ?? "", owner.PasswordHash!)) return WrongPassword;
            }
            return Results.Json(NewSession(device));
        });

        app.MapPost("/v1/device/biometric", (HttpRequest request, BiometricRequest body) => Authed(request, async (session, device) =>
        {
            if (TakeChallenge(body.ChallengeId, "unlock") is not { } challenge || challenge.DeviceId != device.Id) return BadChallenge;
            // Both signatures cover the challenge text with the biometric key's hash appended.
            var text = challenge.SigningText + "\nbiometric-key:" + Crypto.Hash(body.PublicKey ?? "");
            if (body.PublicKey is null || !Crypto.IsP256(body.PublicKey)) return Error(400, "The biometric key must be a P-256 public key.");
            if (!Crypto.Verify(device.PublicKey, text, body.Signature ?? "")) return BadSignature;
            if (!BiometricProof.Verify(body.PublicKey, text, body.BiometricSignature ?? "")) return Error(400, "The biometric proof is not valid.");
            if (!await Crypto.CheckPassword(body.Password ?? "", Owners[session.Subject].PasswordHash!)) return WrongPassword;
            lock (Gate) device.BiometricKey = body.PublicKey;
            return Results.Json(new { ok = true, biometricEnabled = true });
        }));

        app.MapPost("/v1/connection/challenge", (HttpRequest request) => Authed(request, (session, device) => Results.Json(NewChallenge("connect", device.Id, device.Subject))));

        app.MapPost("/v1/lock", (HttpRequest request) => Authed(request, (session, device) =>
        {
            lock (Gate) session.Ended = true;
            DropEnded();
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/v1/password", (HttpRequest request, PasswordRequest body) => Authed(request, async (session, device) =>
        {
            var owner = Owners[session.Subject];
            if (!await Crypto.CheckPassword(body.OldPassword ?? "", owner.PasswordHash!)) return WrongPassword;
            string hash;
            try { hash = await Crypto.PasswordHash(body.NewPassword ?? ""); }
            catch (ArgumentException exception) { return Error(400, exception.Message); }
            // A new password version ends every session of the account.
            lock (Gate) { owner.PasswordHash = hash; owner.PasswordVersion++; }
            DropEnded();
            return Results.Json(new { ok = true, passwordVersion = owner.PasswordVersion });
        }));

        app.MapGet("/v1/devices", (HttpRequest request) => Authed(request, (session, device) =>
        {
            lock (Gate)
                return Results.Json(Devices.Values.Where(d => d.Subject == session.Subject)
                    .Select(d => new DeviceView(d.Id, d.Name, d.Platform, d.PublicKey, d.Revoked, d.LastSeen, d.BiometricKey is not null)).ToArray());
        }));

        app.MapDelete("/v1/devices/{id}", (HttpRequest request, string id) => Authed(request, (session, device) =>
        {
            lock (Gate)
            {
                if (!Devices.TryGetValue(id, out var target) || target.Subject != session.Subject || target.Revoked) return Error(404, "No such device.");
                target.Revoked = true;
                target.BiometricKey = null;
                Pairs.RemoveAll(p => p.First == id || p.Second == id);
            }
            DropEnded();
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/v1/pairing/invite", (HttpRequest request) => Authed(request, (session, device) =>
        {
            var invite = new Invite(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), device.Id, Crypto.Now + InviteSeconds);
            lock (Gate) Invites[invite.Code] = invite;
            return Results.Json(new { code = invite.Code, expiresAt = invite.ExpiresAt });
        }));

        // The phone's way in: POST /v1/pairing/accept {code, deviceName, platform: "android",
        // publicKey (P-256 SubjectPublicKeyInfo, Base64)} with the inviter's unexpired code adds
        // an android device to the inviter's account, pairs it with the inviter and answers a
        // SessionView for it, with which it asks /v1/connection/challenge and opens /v1/ws as the
        // agent does. The code is good once.
        app.MapPost("/v1/pairing/accept", (AcceptRequest body) =>
        {
            if (body.Platform != "android") return Error(400, "Only a phone accepts a pairing code here; a PC joins by its device role.");
            if (body.PublicKey is null || !Crypto.IsP256(body.PublicKey)) return Error(400, "The device key must be a P-256 public key.");
            if (TakeInvite(body.Code) is not { } invite) return BadCode;
            var phone = AddDevice(Devices[invite.DeviceId].Subject, body.DeviceName is { Length: > 0 } name ? name : "Phone", "android", body.PublicKey, "controller");
            AddPair(invite.DeviceId, phone.Id);
            return Results.Json(NewSession(phone));
        });

        app.MapGet("/v1/pairs", (HttpRequest request) => Authed(request, (session, device) =>
        {
            lock (Gate)
                return Results.Json(Pairs.Where(p => p.First == device.Id || p.Second == device.Id).Select(p => View(p, device.Id)).ToArray());
        }));

        app.MapDelete("/v1/pairs/{id}", (HttpRequest request, string id) => Authed(request, (session, device) =>
        {
            lock (Gate)
                return Pairs.RemoveAll(p => p.Id == id && (p.First == device.Id || p.Second == device.Id)) == 0 ? Error(404, "No such pair.") : Results.Json(new { ok = true });
        }));

        app.MapGet("/v1/device/access", (HttpRequest request) => Authed(request, (session, device) => Results.Json(new { role = device.Role })));

        // {role: "controller", code} makes this PC a controller of the host that made the invite;
        // {role: "host"} turns it back and drops its pairs with the hosts it controlled.
        app.MapPost("/v1/device/access", (HttpRequest request, AccessRequest body) => Authed(request, (session, device) =>
        {
            if (body.Role == "host")
            {
                lock (Gate)
                {
                    device.Role = "host";
                    Pairs.RemoveAll(p => (p.First == device.Id || p.Second == device.Id) && Devices[p.First == device.Id ? p.Second : p.First] is { Platform: "windows", Role: "host" });
                }
                return Results.Json(new { role = device.Role });
            }
            if (body.Role != "controller") return Error(400, "The role must be host or controller.");
            if (string.IsNullOrWhiteSpace(body.Code)) return Error(400, "Enter the pairing code shown on the host.");
            if (TakeInvite(body.Code) is not { } invite) return BadCode;
            var host = Devices[invite.DeviceId];
            if (host.Id == device.Id || host.Platform != "windows" || host.Role != "host") return Error(400, "The pairing code does not come from another host computer.");
            lock (Gate) device.Role = "controller";
            AddPair(host.Id, device.Id);
            return Results.Json(new { role = device.Role, hostId = host.Id, hostName = host.Name });
        }));

        app.MapPost("/v1/usage/bind", (HttpRequest request, UsageBindingRequest body) => Authed(request, (session, device) =>
        {
            if (string.IsNullOrWhiteSpace(body.AccountKey)) return Error(400, "The account key is missing.");
            lock (Gate)
            {
                var account = Usage.FirstOrDefault(u => u.Subject == session.Subject && u.AccountKey == body.AccountKey);
                if (account is null) Usage.Add(account = new(Crypto.Id(), session.Subject, body.AccountKey));
                (account.Email, account.Plan, account.DeviceName) = (body.Email, body.Plan, device.Name);
                return Results.Json(new { id = account.Id, accountKey = account.AccountKey });
            }
        }));

        app.MapPost("/v1/usage/snapshots", (HttpRequest request, UsageReport report) => Authed(request, (session, device) =>
        {
            lock (Gate)
            {
                var account = Usage.FirstOrDefault(u => u.Subject == session.Subject && u.AccountKey == report.AccountKey);
                if (account is null) return Error(409, "This usage account is not bound.");
                // Only the latest reading per bound account is kept.
                if (account.Snapshot is null || report.CollectedAt >= account.Snapshot.CollectedAt)
                    (account.Snapshot, account.ReceivedAt, account.DeviceName, account.Email, account.Plan) = (report, Crypto.Now, device.Name, report.Email, report.Plan);
                return Results.Json(new { ok = true, id = account.Id });
            }
        }));

        app.MapGet("/v1/usage", (HttpRequest request) => Authed(request, (session, device) =>
        {
            lock (Gate)
                return Results.Json(Usage.Where(u => u.Subject == session.Subject)
                    .Select(u => new UsageAccountView(u.Id, u.Email, u.Plan, u.DeviceName, u.ReceivedAt, u.Snapshot!)).ToArray());
        }));

        app.MapDelete("/v1/usage/accounts/{id}", (HttpRequest request, string id) => Authed(request, (session, device) =>
        {
            lock (Gate)
                return Usage.RemoveAll(u => u.Id == id && u.Subject == session.Subject) == 0 ? Error(404, "No such usage account.") : Results.Json(new { ok = true });
        }));

        app.Map("/v1/ws", (HttpRequest request) => Authed(request, async (session, device) =>
        {
            if (!request.HttpContext.WebSockets.IsWebSocketRequest) return Error(400, "Open this path as a WebSocket.");
            if (TakeChallenge(request.Headers["X-Bridge-Challenge"], "connect") is not { } challenge || challenge.DeviceId != device.Id) return BadChallenge;
            if (!Crypto.Verify(device.PublicKey, challenge.SigningText, request.Headers["X-Bridge-Signature"].ToString())) return BadSignature;
            var connection = new Connection(session.Token, device.Id, await request.HttpContext.WebSockets.AcceptWebSocketAsync());
            lock (Gate) Connections.Add(connection);
            try { await Route(connection, request.HttpContext.RequestAborted); }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
            finally { lock (Gate) Connections.Remove(connection); connection.Socket.Abort(); }
            return Results.Empty;
        }));
    }

    /// <summary>
    /// Passes each envelope from this device to the open sockets of the device it names, when the
    /// two are paired; otherwise answers the sender {type: "relay.error", id}.
    /// </summary>
    static async Task Route(Connection connection, CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        while (connection.Socket.State == WebSocketState.Open)
        {
            using var data = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await connection.Socket.ReceiveAsync(buffer, cancel);
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (data.Length + result.Count > 1024 * 1024) { await connection.Socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big", cancel); return; }
                data.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            Envelope? envelope = null;
            try { envelope = JsonSerializer.Deserialize<Envelope>(data.ToArray(), Json); } catch (JsonException) { }
            Connection[] targets;
            lock (Gate)
            {
                if (!Live(Sessions[connection.Token])) return;
                targets = envelope is not null && envelope.From == connection.DeviceId && Devices.TryGetValue(envelope.To ?? "", out var peer) && !peer.Revoked
                    && Pairs.Any(p => p.First == envelope.From && p.Second == envelope.To || p.First == envelope.To && p.Second == envelope.From)
                    ? Connections.Where(c => c.DeviceId == envelope.To && Live(Sessions[c.Token])).ToArray() : [];
            }
            if (targets.Length == 0)
            {
                await Send(connection, JsonSerializer.SerializeToUtf8Bytes(new { type = "relay.error", id = envelope?.Id, error = "The envelope could not be delivered." }, Json));
                continue;
            }
            foreach (var target in targets) await Send(target, data.ToArray());
        }
    }

    static async Task Send(Connection connection, byte[] bytes)
    {
        await connection.Sending.WaitAsync();
        try { await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException) { }
        finally { connection.Sending.Release(); }
    }
}
