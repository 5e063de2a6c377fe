/*
 * Registers and uses a Windows Hello platform credential through the native WebAuthn API, and can
 * also collect an assertion from a browser page served on a loopback port. PublicKey creates the
 * credential once per device id, parses its P-256 key from the authenticator data, and saves the
 * credential id and the public key to a JSON file. NativeSign and Sign later load that file and
 * get a signature over a challenge derived from the caller's text. They return a "webauthn:" proof
 * only after BiometricProof.Verify accepts it against the stored key. All three share one
 * semaphore, so a second concurrent prompt fails at once instead of waiting. The native paths run
 * under a temporary window on its own STA thread, while HelloBrowser.Get waits for the page to
 * POST the assertion back.
 */
using System.Formats.Cbor;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talritor.Bridge.Agent;

public static class Hello
{
    /// <summary>
    /// Taken with WaitAsync(0) by both WithWindow and Sign; that call returns false at once while
    /// the gate is held, so overlapping prompts are rejected rather than queued.
    /// </summary>
    private static readonly SemaphoreSlim PromptGate = new(1, 1);
    /// <summary>
    /// Records when the last native prompt ended and is written only in WithWindow's finally.
    /// Starting at MinValue makes the first computed delay negative, so the first prompt never
    /// waits.
    /// </summary>
    private static DateTime lastPrompt = DateTime.MinValue;
    /// <summary>
    /// Builds the path of the per-device credential file and creates its folder on every call. The
    /// name embeds Crypto.Hash of the relying-party id joined with the device id, so each device id
    /// gets its own file.
    /// </summary>
    private static string FileName(string deviceId)
    {
        // When TALRITOR_BRIDGE_STATE is set, it overrides the folder; otherwise a subfolder of the
        // user's local application data is used.
        var folder = Environment.GetEnvironmentVariable("TALRITOR_BRIDGE_STATE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalritorCodexBridge");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "hello-" + Crypto.Hash("auth.northwind.example|" + deviceId) + ".json");
    }
    /// <summary>返回 Windows 原生硬件签名是否可用。</summary>
    public static bool Available() { try { return Native.Available(out var available) == 0 && available; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// A missing file and a file whose JSON deserializes to null raise different messages.
    /// Malformed JSON surfaces as the serializer's own exception.
    /// </summary>
    private static Credential Load(string deviceId) => File.Exists(FileName(deviceId)) ? JsonSerializer.Deserialize<Credential>(File.ReadAllText(FileName(deviceId))) ?? throw new InvalidOperationException("本机 Hello 凭据无效，请在设置重新登记。") : throw new InvalidOperationException("此电脑尚未登记 Windows Hello，请先用程序密码解锁，再到设置启用 Windows Hello。");
    /// <summary>返回本机唯一客户端的 P-256 公钥；该公钥只由操作系统 Windows Hello 使用硬件绑定密钥签名。</summary>
    public static Task<string> PublicKey(string deviceId, bool create) => WithWindow("启用 Windows Hello", handle =>
    {
        // Without create, or once a credential file exists, the stored key is returned and no
        // prompt is shown. Registering again therefore requires removing the file first.
        if (!create || File.Exists(FileName(deviceId))) return Load(deviceId).PublicKey;
        if (!Available()) throw new InvalidOperationException("当前 Windows 用户尚未配置 Windows Hello，请使用程序密码。");
        // The user id is the 32-byte SHA-256 of the device id. HelloBrowser.Get later requires the
        // returned userHandle to be exactly 32 bytes.
        using var userBytes = new Buffer(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)));
        // Registration client data carries a fresh random challenge. The using scopes keep every
        // unmanaged buffer alive until Native.Create has returned.
        using var clientBytes = new Buffer(JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.create", challenge = Crypto.RandomToken(32), origin = "https://auth.northwind.example" }));
        // Only one algorithm, COSE -7 (ES256), is offered, which matches the key type enforced
        // after parsing.
        using var algorithm = new Value<Cose>(new Cose { Version = 1, Type = "public-key", Algorithm = -7 });
        var rp = new Rp { Version = 1, Id = "auth.northwind.example", Name = "AicgLinks" };
        var user = new User { Version = 1, Length = (uint)userBytes.Length, Id = userBytes.Pointer, Name = "AicgLinks " + deviceId, DisplayName = Environment.MachineName };
        var data = new ClientData { Version = 1, Length = (uint)clientBytes.Length, Json = clientBytes.Pointer, Hash = "SHA-256" };
        var algorithms = new List { Count = 1, Pointer = algorithm.Pointer };
        // The 60000 ms timeout gives the user one minute. Credentials, Extensions, Resident and
        // Flags stay zero.
        var options = new CreateOptions { Version = 1, Timeout = 60000, Attachment = 1, Verification = 1, Attestation = 1 };
        // Check throws on any non-zero result, so pointer is read and freed only after a
        // successful call.
        Check(Native.Create(handle, ref rp, ref user, ref algorithms, ref data, ref options, out var pointer));
        try
        {
            // AttestationHead declares only the leading fields of the native attestation, which
            // are all that is read here.
            var head = Marshal.PtrToStructure<AttestationHead>(pointer);
            var auth = Copy(head.Auth, head.AuthLength);
            // Authenticator data holds a 32-byte rpId hash, a flags byte, a 4-byte counter, a
            // 16-byte AAGUID and a 2-byte id length, so 55 bytes is the minimum. Mask 0x45
            // requires the user-present, user-verified and attested-data flags all set, and the
            // hash must equal SHA-256 of the relying-party id.
            if (auth.Length < 55 || (auth[32] & 0x45) != 0x45 || !auth.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes("auth.northwind.example")))) throw new InvalidOperationException("Windows Hello 返回的设备凭据无效。");
            // The id length is big-endian at offsets 53 and 54. For example, bytes 0x00 0x10 give
            // 16, which places the id at 55..70 and starts the COSE key at 71.
            var length = (auth[53] << 8) | auth[54];
            // Keeping 55 + length strictly below the total guarantees at least one byte for the
            // COSE key after the id.
            if (length < 1 || 55 + length >= auth.Length) throw new InvalidOperationException("Windows Hello 凭据长度无效。");
            var id = auth.AsSpan(55, length).ToArray();
            // Strict mode rejects non-canonical CBOR. The map is read from the byte right after
            // the credential id.
            var coseReader = new CborReader(auth.AsMemory(55 + length), CborConformanceMode.Strict);
            coseReader.ReadStartMap();
            byte[]? coseX = null, coseY = null; int? coseType = null, coseCurve = null, coseAlg = null;
            // Keys follow COSE: 1 is kty, 3 alg, -1 crv, -2 x, -3 y. Other entries are skipped,
            // and a non-integer key makes ReadInt32 throw.
            while (coseReader.PeekState() != CborReaderState.EndMap)
            {
                var coseKey = coseReader.ReadInt32();
                if (coseKey == 1) coseType = coseReader.ReadInt32();
                else if (coseKey == 3) coseAlg = coseReader.ReadInt32();
                else if (coseKey == -1) coseCurve = coseReader.ReadInt32();
                else if (coseKey == -2) coseX = coseReader.ReadByteString();
                else if (coseKey == -3) coseY = coseReader.ReadByteString();
                else coseReader.SkipValue();
            }
            coseReader.ReadEndMap();
            // Accepts only an EC2 key (kty 2) on P-256 (crv 1) with ES256 (alg -7) and 32-byte
            // coordinates. Any field left null fails here.
            if (coseType != 2 || coseCurve != 1 || coseAlg != -7 || coseX?.Length != 32 || coseY?.Length != 32) throw new InvalidOperationException("Windows Hello 未提供 P-256 公钥。");
            // The COSE point is re-encoded as DER SubjectPublicKeyInfo, the form that is stored
            // and later passed to BiometricProof.Verify.
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = coseX, Y = coseY } });
            var credential = new Credential(Convert.ToBase64String(id), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
            // Overwrites any earlier file; later calls return this key through the early return.
            File.WriteAllText(FileName(deviceId), JsonSerializer.Serialize(credential));
            return credential.PublicKey;
        }
        finally { Native.FreeAttestation(pointer); }
    });
    /// <summary>使用 Windows Hello 硬件绑定密钥签名一次性挑战。</summary>
    public static Task<string> NativeSign(string deviceId, string text) => WithWindow("使用 Windows Hello 解锁", handle =>
    {
        // The stored credential id is the only allowed credential, so only the key registered by
        // PublicKey can answer. The challenge comes from BiometricProof.Challenge over the
        // caller's text.
        if (!Available()) throw new InvalidOperationException("Windows Hello 不可用，请输入程序密码。"); var credential = Load(deviceId); using var id = new Buffer(Convert.FromBase64String(credential.Id)); using var idValue = new Value<NativeCredential>(new NativeCredential { Version = 1, Length = (uint)id.Length, Id = id.Pointer, Type = "public-key" });
        // clientText keeps the exact client-data bytes handed to the authenticator, because the
        // proof must carry those same bytes.
        var clientText = JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.get", challenge = BiometricProof.Challenge(text), origin = "https://auth.northwind.example" }); using var clientBytes = new Buffer(clientText); var data = new ClientData { Version = 1, Length = (uint)clientBytes.Length, Json = clientBytes.Pointer, Hash = "SHA-256" }; var options = new GetOptions { Version = 1, Timeout = 60000, Credentials = new List { Count = 1, Pointer = idValue.Pointer }, Attachment = 1, Verification = 1 }; Check(Native.Get(handle, "auth.northwind.example", ref data, ref options, out var pointer)); try
        {
            // The proof is "webauthn:" plus base64 of JSON holding base64 authenticatorData,
            // clientDataJson and signature. Sign builds the same shape from HelloBrowser's result.
            var head = Marshal.PtrToStructure<AssertionHead>(pointer); var proof = "webauthn:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { authenticatorData = Convert.ToBase64String(Copy(head.Auth, head.AuthLength)), clientDataJson = Convert.ToBase64String(clientText), signature = Convert.ToBase64String(Copy(head.Signature, head.SignatureLength)) }));
            // The proof is checked against the stored public key before it is returned, so a bad
            // signature or challenge throws here.
            return BiometricProof.Verify(credential.PublicKey, text, proof) ? proof : throw new InvalidOperationException("Windows Hello 签名校验失败。");
        }
        finally { Native.FreeAssertion(pointer); }
    });
    /// <summary>返回 Windows 认证设备证明。拒绝或取消认证时抛出原因，Agent 不会提供明文绕过。</summary>
    public static async Task<string> Sign(string deviceId, string text)
    {
        // This is the same gate as WithWindow, so browser and native prompts cannot overlap. This
        // path never updates lastPrompt.
        if (!await PromptGate.WaitAsync(0)) throw new InvalidOperationException("Windows Hello 验证正在进行，请先完成或取消当前验证。");
        try
        {
            var credential = Load(deviceId);
            // The assertion comes from the loopback browser flow instead of a native window.
            var assertion = await HelloBrowser.Get(credential.Id, text);
            var proof = "webauthn:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(assertion));
            return BiometricProof.Verify(credential.PublicKey, text, proof) ? proof : throw new InvalidOperationException("Windows Hello 签名、来源或挑战校验失败，请重新验证。");
        }
        finally { PromptGate.Release(); }
    }
    /// <summary>每次验证单独创建一个带标题的 Windows 窗口，保证该窗口成为唯一前台请求目标。</summary>
    private static async Task<T> WithWindow<T>(string title, Func<IntPtr, T> action)
    {
        // The gate is taken before the spacing delay, so a prompt that is still waiting already
        // blocks other callers.
        if (!await PromptGate.WaitAsync(0)) throw new InvalidOperationException("Windows Hello 验证正在进行，请先完成或取消当前验证。");
        try
        {
            // Keeps at least 900 ms between the end of one native prompt and the start of the
            // next. For example, if the last one ended 300 ms ago, this waits 600 ms.
            var delay = TimeSpan.FromMilliseconds(900) - (DateTime.UtcNow - lastPrompt);
            if (delay > TimeSpan.Zero) await Task.Delay(delay);
            // RunContinuationsAsynchronously keeps the awaiting caller from resuming on the form's
            // thread when the result is set.
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A dedicated STA thread runs the WinForms message loop. IsBackground keeps that
            // thread from holding the process open.
            var thread = new Thread(() =>
            {
                // With no control box the user cannot close the form mid-prompt. Its handle is
                // what action receives.
                using var window = new System.Windows.Forms.Form { StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, Width = 420, Height = 145, Text = title, ShowInTaskbar = true, ControlBox = false, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
                window.Controls.Add(new System.Windows.Forms.Label { Text = "请在 Windows 安全窗口完成验证。", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
                // The handle is read only after the form is shown. The blocking native call runs
                // on the thread pool while this thread keeps pumping messages. The continuation
                // comes back through the WinForms synchronization context, and closing the form
                // ends Application.Run and the thread.
                window.Shown += async (_, _) =>
                {
                    var handle = window.Handle;
                    try { result.TrySetResult(await Task.Run(() => action(handle))); }
                    catch (Exception error) { result.TrySetException(error); }
                    finally { window.Close(); }
                };
                // A failure in the message loop faults the task, so the caller is never left
                // waiting.
                try { System.Windows.Forms.Application.Run(window); }
                catch (Exception error) { result.TrySetException(error); }
            })
            { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return await result.Task;
        }
        finally
        {
            // Recorded after success and after failure alike, so every native prompt starts the
            // 900 ms spacing.
            lastPrompt = DateTime.UtcNow;
            PromptGate.Release();
        }
    }
    /// <summary>
    /// Turns a non-zero native result into an exception whose message shows the code as eight hex
    /// digits; for example, a result of 5 reads (0x00000005). One specific code gets its own
    /// message about a rejected request.
    /// </summary>
    private static void Check(int result)
    {
        if (result == 0) return;
        var detail = result == unchecked((int)0x8001011B)
            ? "Windows 安全验证拒绝了请求，请先关闭其他验证窗口再重试"
            : "Windows Hello 验证未完成";
        throw new InvalidOperationException(detail + "（0x" + result.ToString("X8") + "），可使用程序密码。");
    }
    /// <summary>
    /// Copies native memory into a managed array. A null pointer or a length above 65536 is
    /// rejected, and a zero length yields an empty array.
    /// </summary>
    private static byte[] Copy(IntPtr pointer, uint length) { if (length > 65536 || pointer == 0) throw new InvalidOperationException("Windows Hello 响应长度无效。"); var result = new byte[(int)length]; Marshal.Copy(pointer, result, 0, result.Length); return result; }
    /// <summary>
    /// Fields follow the native order, up to the last one the code reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct AttestationHead { public uint Version; public IntPtr Format; public uint AuthLength; public IntPtr Auth; }
    [StructLayout(LayoutKind.Sequential)] private struct AssertionHead { public uint Version; public uint AuthLength; public IntPtr Auth; public uint SignatureLength; public IntPtr Signature; }
    /// <summary>
    /// Bindings to webauthn.dll, loaded only from System32. Check and Available treat any non-zero
    /// return as failure.
    /// </summary>
    private static class Native
    {
        [DllImport("webauthn.dll", EntryPoint = "WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] public static extern int Available([MarshalAs(UnmanagedType.Bool)] out bool available);
        [DllImport("webauthn.dll", EntryPoint = "WebAuthNAuthenticatorMakeCredential", CharSet = CharSet.Unicode)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] public static extern int Create(IntPtr window, ref Rp rp, ref User user, ref List algorithms, ref ClientData data, ref CreateOptions options, out IntPtr attestation);
        [DllImport("webauthn.dll", EntryPoint = "WebAuthNAuthenticatorGetAssertion", CharSet = CharSet.Unicode)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] public static extern int Get(IntPtr window, string rp, ref ClientData data, ref GetOptions options, out IntPtr assertion);
        [DllImport("webauthn.dll", EntryPoint = "WebAuthNFreeCredentialAttestation")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] public static extern void FreeAttestation(IntPtr pointer);
        [DllImport("webauthn.dll", EntryPoint = "WebAuthNFreeAssertion")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] public static extern void FreeAssertion(IntPtr pointer);
    }

    /// <summary>
    /// Sequential layouts marshal Unicode strings as wide-character pointers in the order the
    /// native functions read them. Icon pointers stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Rp { public uint Version; [MarshalAs(UnmanagedType.LPWStr)] public string Id; [MarshalAs(UnmanagedType.LPWStr)] public string Name; public IntPtr Icon; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct User { public uint Version; public uint Length; public IntPtr Id; [MarshalAs(UnmanagedType.LPWStr)] public string Name; public IntPtr Icon; [MarshalAs(UnmanagedType.LPWStr)] public string DisplayName; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct ClientData { public uint Version; public uint Length; public IntPtr Json; [MarshalAs(UnmanagedType.LPWStr)] public string Hash; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Cose { public uint Version; [MarshalAs(UnmanagedType.LPWStr)] public string Type; public int Algorithm; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct NativeCredential { public uint Version; public uint Length; public IntPtr Id; [MarshalAs(UnmanagedType.LPWStr)] public string Type; }
    /// <summary>
    /// A count plus a pointer to an unmanaged array; the zero value means an empty list.
    /// </summary>
    private struct List { public uint Count; public IntPtr Pointer; }
    private struct CreateOptions { public uint Version; public uint Timeout; public List Credentials; public List Extensions; public uint Attachment; public uint Resident; public uint Verification; public uint Attestation; public uint Flags; }
    private struct GetOptions { public uint Version; public uint Timeout; public List Credentials; public List Extensions; public uint Attachment; public uint Verification; public uint Flags; }
    /// <summary>
    /// Stored as JSON: a base64 credential id and a base64 DER public key.
    /// </summary>
    private sealed record Credential(string Id, string PublicKey);
    /// <summary>
    /// Copies the bytes into unmanaged memory that lives as long as the object. Length comes from
    /// the managed array, and Dispose frees the copy, so the pointer is invalid afterwards.
    /// </summary>
    private sealed class Buffer : IDisposable { private readonly byte[] value; public Buffer(byte[] value) { this.value = value; Pointer = Allocate(value); } public IntPtr Pointer { get; } public int Length => value.Length; private static IntPtr Allocate(byte[] value) { var pointer = Marshal.AllocHGlobal(value.Length); Marshal.Copy(value, 0, pointer, value.Length); return pointer; } public void Dispose() => Marshal.FreeHGlobal(Pointer); }
    /// <summary>
    /// The property initializer allocates the block before the constructor body marshals the struct
    /// into it. Dispose frees the strings StructureToPtr allocated before freeing the block.
    /// </summary>
    private sealed class Value<T> : IDisposable where T : struct { public Value(T value) => Marshal.StructureToPtr(value, Pointer, false); public IntPtr Pointer { get; } = Marshal.AllocHGlobal(Marshal.SizeOf<T>()); public void Dispose() { Marshal.DestroyStructure<T>(Pointer); Marshal.FreeHGlobal(Pointer); } }
}

/// <summary>
/// Receives a WebAuthn assertion from a browser page opened on a loopback URL, checks it, and
/// returns it as JSON.
/// </summary>
public static class HelloBrowser
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// For example, bytes FB FF encode to "+/8=", which becomes "-_8".
    /// </summary>
    public static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>使用 Windows Hello 平台认证器获取断言，并用逻辑 id 选择同用户下已登记的身份。</summary>
    public static async Task<JsonElement> Get(string credentialId, string signingText, Func<Uri, Task>? launch = null, CancellationToken cancellation = default)
    {
        // The linked token ends the wait after two minutes or when the caller cancels.
        // Cancellation surfaces from the accept and read calls.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        cts.CancelAfter(TimeSpan.FromMinutes(2));
        // Listens on fixed loopback port 27056. Exclusive use stops another socket from sharing
        // the address, and Start throws if the port is taken.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 27056);
        listener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ExclusiveAddressUse, 1);
        listener.Start();
        try
        {
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // The expected challenge is derived from text that combines the credential id with the
            // caller's text.
            var signedText = HelloBrowserProtocol.GetSignInText(credentialId, signingText);
            var intentId = Crypto.RandomToken(24);
            var launchToken = Crypto.RandomToken(18);
            var nonce = Crypto.RandomToken(16);
            var challenge = BiometricProof.Challenge(signedText);
            // Browsers never send the URL fragment in requests, so the page must return the launch
            // token in its POST body. The intent id in the path routes the requests.
            var page = new Uri($"http://callback.example:{port}/{intentId}#v2.sign.{launchToken}");
            HelloBrowserProtocol.LaunchHost.AssertAllowed(page);
            // A supplied launch delegate replaces opening the link with the default handler.
            await (launch is null ? Task.Run(() => ProcessLauncher.OpenLink(page.AbsoluteUri), cts.Token) : launch(page));
            // Connections are served one after another. A rejected or incomplete request moves on
            // to the next one; only a valid assertion, an error report, oversize input or the
            // timeout ends the loop.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(cts.Token);
                using var stream = client.GetStream();
                var buffer = new MemoryStream();
                var one = new byte[1];
                // Reads one byte at a time until the blank line that ends the headers, then until
                // Content-Length body bytes arrive. If the peer closes early, the next client is
                // accepted.
                while (true)
                {
                    // Checked before every read, which caps a request at just over 1 MiB.
                    if (buffer.Length > 1024 * 1024)
                    {
                        await Reply(stream, 413, "请求体过大，Windows Hello 验证已取消。", cts.Token);
                        throw new InvalidOperationException("Windows Hello 回调请求过大。");
                    }
                    var header = Encoding.UTF8.GetString(buffer.ToArray(), 0, (int)buffer.Length);
                    var headerEnd = header.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headerEnd < 0) { if (await stream.ReadAsync(one, cts.Token) == 0) break; buffer.WriteByte(one[0]); continue; }
                    // A missing or unparsable Content-Length counts as zero.
                    var length = 0;
                    foreach (var line in header[..headerEnd].Split("\r\n").Skip(1))
                    {
                        var separator = line.IndexOf(':');
                        if (separator > 0 && string.Equals(line[..separator].Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(line[(separator + 1)..].Trim(), out length);
                    }
                    // For example, headers ending at index 200 with Content-Length 50 need 254
                    // bytes.
                    var need = headerEnd + 4 + length;
                    if (buffer.Length < need) { if (await stream.ReadAsync(one, cts.Token) == 0) break; buffer.WriteByte(one[0]); continue; }
                    var data = buffer.ToArray();
                    var requestLine = header[..header.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
                    // Only a POST to exactly /intentId, or a GET whose path NormalizeStatusPath
                    // maps there, is accepted; anything else gets 404.
                    if (requestLine.Length < 2 || !(requestLine[0].Equals("POST", StringComparison.OrdinalIgnoreCase) && requestLine[1] == "/" + intentId || requestLine[0].Equals("GET", StringComparison.OrdinalIgnoreCase) && HelloBrowserIntent.NormalizeStatusPath(requestLine[1]) == "/" + intentId)) { await Reply(stream, 404, "未知验证请求", cts.Token); break; }
                    // A GET only returns a status page and the loop keeps waiting for the POST.
                    if (requestLine[0].Equals("GET", StringComparison.OrdinalIgnoreCase)) { await Reply(stream, 200, "请在弹出的 Windows 安全窗口中完成认证。", cts.Token); break; }
                    // The Origin header must equal this loopback origin and port, compared
                    // case-insensitively.
                    if (!header[header.IndexOf("\r\n", StringComparison.Ordinal)..headerEnd].Split("\r\n").Any(x => x.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase) && string.Equals(x[7..].Trim(), "http://callback.example:" + port, StringComparison.OrdinalIgnoreCase))) { await Reply(stream, 403, "验证来源无效", cts.Token); break; }
                    var assertion = JsonSerializer.Deserialize<HelloAssertion>(Encoding.UTF8.GetString(data, headerEnd + 4, length), Json);
                    // The token from the fragment ties the POST to the page opened here.
                    if (assertion?.launchToken != launchToken)
                    {
                        await Reply(stream, 403, "一次性验证链接已失效，请从 Codex 重新连接。", cts.Token);
                        break;
                    }
                    if (assertion?.response is null) { await Reply(stream, 400, "验证响应无效", cts.Token); break; }
                    // Restores padding and the standard alphabet, returning null for blank, padded
                    // or malformed input. For example, "-_8" has length 3, gains one "=" and
                    // becomes "+/8=".
                    static byte[]? Base64Url(string? value) { if (string.IsNullOrWhiteSpace(value) || value.Contains('=')) return null; try { return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4)); } catch { return null; } }
                    // Authenticator data must hold at least the 37 bytes of rpId hash, flags and
                    // counter, and the user handle must match the 32-byte registration id. The
                    // client data must name webauthn.get, the expected origin and this challenge.
                    // These checks run before the error field, so an error report counts only with
                    // a well-formed response.
                    if (Base64Url(assertion.response.authenticatorData) is not { Length: >= 37 } authenticatorData || Base64Url(assertion.response.signature) is not { Length: > 0 } signature || Base64Url(assertion.response.userHandle) is not { Length: 32 } userHandle || JsonSerializer.Deserialize<WebClientData>(Encoding.UTF8.GetString(Base64Url(assertion.response.clientDataJSON) ?? Array.Empty<byte>()), Json) is not { } clientData || clientData.type != "webauthn.get" || clientData.origin != "https://auth.northwind.example" || clientData.challenge != challenge)
                    { await Reply(stream, 400, "Windows Hello 原生证明无效", cts.Token); break; }
                    // pid is shown to the user after Reply HTML-encodes it.
                    var reply = assertion.error is null ? $"已从应用“{assertion.pid}”收到确认。" : "身份验证未通过，请返回 AicgLinks 重新连接。";
                    await Reply(stream, assertion.error is null ? 200 : 400, reply, cts.Token);
                    // NotAllowedError is reported as user cancellation; any other error name gets
                    // a generic message.
                    if (assertion.error is not null) throw new InvalidOperationException(assertion.error.name == "NotAllowedError" ? "您取消了 Windows Hello 验证。" : "Windows Hello 验证未完成。");
                    // Re-encodes the fields as standard base64 in the shape NativeSign uses; the
                    // user handle is not included.
                    var body = JsonSerializer.Serialize(new { authenticatorData = Convert.ToBase64String(authenticatorData), clientDataJson = Convert.ToBase64String(Base64Url(assertion.response.clientDataJSON)!), signature = Convert.ToBase64String(signature) }, Json);
                    return JsonSerializer.Deserialize<JsonElement>(body);
                }
            }
        }
        finally { listener.Stop(); }
    }
    /// <summary>
    /// Writes a complete HTML response that closes the connection.
    /// </summary>
    private static async Task Reply(NetworkStream stream, int code, string message, CancellationToken ct)
    {
        // This hash must match the inline script text exactly; if one changes without the other,
        // the page's script is blocked.
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("history.replaceState(null,'','/complete');")));
        // The stylesheet is an embedded resource, inlined into the page and allowed by its own
        // hash.
        var resource = typeof(HelloBrowser).Assembly.GetManifestResourceStream("Talritor.Bridge.HelloCss") ?? throw new InvalidOperationException("Hello style missing.");
        using var stylesheet = new StreamReader(resource);
        var css = await stylesheet.ReadToEndAsync(ct);
        var styleHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(css)));
        var html = "<!doctype html><html lang=zh-CN><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>AicgLinks</title><style>" + css + "</style></head><body><main class=card><div class=\"brand\"><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M6 10h12v11H6zM8 10V7a4 4 0 0 1 8 0v3\"/></svg><div><strong>AicgLinks</strong><small>TALRITOR / PRIVATE AGENT</small></div></div><h1>返回 AicgLinks</h1><p id=status>" + System.Net.WebUtility.HtmlEncode(message) + "</p><p class=footnote>可以关闭此标签页，返回应用继续使用。</p></main><script>history.replaceState(null,'','/complete');</script></body></html>";
        var body = Encoding.UTF8.GetBytes(html);
        // Only 200 gets the reason phrase OK; every other status, including 400, 403 and 413, is
        // sent as Not Found.
        var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'sha256-{hash}'; style-src 'sha256-{styleHash}'; form-action 'none'; frame-ancestors 'none'; base-uri 'none'\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(response, ct);
        await stream.WriteAsync(body, ct);
    }
}
