// Stand-in for the Windows Data Protection API (System.Security.Cryptography.ProtectedData),
// compiled into the agent where the OS has no DPAPI. It encrypts for real with AES-GCM under a
// per-user key kept in the user's profile; the optional entropy is bound in as associated data, so
// Unprotect throws on a wrong entropy, tampered data or another user's key.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly object Gate = new();
    private static byte[] UserKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talritor-data-protection.key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                file.Write(key);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
    private static byte[] Associated(byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. Encoding.ASCII.GetBytes(scope.ToString()), .. optionalEntropy ?? []];

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[userData.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(UserKey(), 16);
        gcm.Encrypt(nonce, userData, cipher, tag, Associated(optionalEntropy, scope));
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(UserKey(), 16);
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, Associated(optionalEntropy, scope));
        return plain;
    }
}
