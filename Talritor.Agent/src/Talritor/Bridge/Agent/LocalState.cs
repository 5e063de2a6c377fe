/*
 * Keeps the agent's state in one directory, taken from TALRITOR_BRIDGE_STATE or else a folder
 * under local application data: a JSON settings file and a P-256 ECDSA private key encrypted with
 * DPAPI for the current user. The constructor loads both and creates the key file on first run.
 * Later methods change Settings in memory and then call Save, which rewrites the whole file. Peer
 * public keys are pinned by peer id, so a key that changes is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Talritor.Bridge.Agent;
public sealed class LocalState
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public string DirectoryPath { get; } = Environment.GetEnvironmentVariable("TALRITOR_BRIDGE_STATE") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalritorCodexBridge");
    public Settings Settings { get; private set; } = new();
    /// <summary>
    /// A new key is made at construction; the constructor then either replaces it with the stored
    /// key or writes this one to disk, so the identity stays the same across runs.
    /// </summary>
    public ECDsa Identity { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public LocalState()
    {
        Directory.CreateDirectory(DirectoryPath);
        var settingsPath = Path.Combine(DirectoryPath, "settings.json");
        if (File.Exists(settingsPath)) Settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), Json) ?? new();
        // The upgraded relay is only held in memory here; the settings file changes on the next
        // Save.
        Settings.Relay = UpgradeRelay(Settings.Relay);
        var identityPath = Path.Combine(DirectoryPath, "identity.dpapi");
        if (File.Exists(identityPath))
        {
            // DataProtectionScope.CurrentUser ties decryption to the current Windows user, so a
            // key file copied from another account fails to decrypt and the constructor throws.
            var secret = ProtectedData.Unprotect(File.ReadAllBytes(identityPath), null, DataProtectionScope.CurrentUser);
            try { Identity.ImportPkcs8PrivateKey(secret, out _); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }
        else
        {
            var secret = Identity.ExportPkcs8PrivateKey();
            // The plaintext key bytes are cleared in finally, so they are wiped even if the write
            // fails.
            try { File.WriteAllBytes(identityPath, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }
    }
    public void PinPeers(IEnumerable<PairView> peers)
    {
        var keys = new Dictionary<string, string>(Settings.PeerKeys);
        foreach (var peer in peers)
        {
            // The batch is pinned in a copy, so when this throws neither memory nor the file keeps
            // any of its peers.
            if (keys.TryGetValue(peer.PeerId, out var trusted) && trusted != peer.PeerPublicKey)
                throw new InvalidOperationException("已绑定设备的公钥发生变化，请核对并重新绑定。");
            // A peer seen for the first time, or seen again with the same key, is stored; a batch
            // that names one id twice with different keys throws on the second entry.
            keys[peer.PeerId] = peer.PeerPublicKey;
        }
        Settings.PeerKeys = keys;
        Save();
    }
    public string PublicKey => Convert.ToBase64String(Identity.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Signs the UTF-8 bytes with SHA-256 and returns the DER-encoded signature in Base64.
    /// </summary>
    public string Sign(string text) => Convert.ToBase64String(Identity.SignData(
        System.Text.Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    public void Save() => File.WriteAllText(Path.Combine(DirectoryPath, "settings.json"), JsonSerializer.Serialize(Settings, Json));
    private static string UpgradeRelay(string relay) =>
        string.Equals(relay.TrimEnd('/'), "https://old-relay.example", StringComparison.OrdinalIgnoreCase)
            ? "https://relay.example" : relay;
    public void Configure(string relay, string codex, string cwd)
    {
        relay = UpgradeRelay(relay);
        // Only a bare HTTPS origin passes: a relay with a path such as /api fails because
        // AbsolutePath is not "/", and user info or a query also fails; one that ends in a single
        // slash passes and is stored with the slash trimmed.
        if (!Uri.TryCreate(relay, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
            throw new ArgumentException("服务地址必须为 HTTPS 域名。");
        if (!Directory.Exists(cwd)) throw new ArgumentException("工作目录不存在。");
        Settings.Relay = relay.TrimEnd('/');
        Settings.CodexPath = codex;
        Settings.Workspace = Path.GetFullPath(cwd);
        Save();
    }
}
public sealed class Settings
{
    public string DeviceRole { get; set; } = "host";
    public string TargetDeviceId { get; set; } = "";
    public HashSet<string> UsageAccountKeys { get; set; } = new();
    public Dictionary<string, string> PeerKeys { get; set; } = new();
    public string Relay { get; set; } = "https://relay.example";
    public string CodexPath { get; set; } = "";
    public string Workspace { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = Environment.MachineName;
}
