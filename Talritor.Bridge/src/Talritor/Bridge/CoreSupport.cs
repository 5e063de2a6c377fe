/*
 * Provides the bridge's cryptographic helpers and the records they pass around. Passwords are
 * stretched with Argon2id into a colon-separated string, and CheckPassword parses that string back
 * using the same fixed parameters. Signatures are tried as ECDSA first, then RSA. PairKey turns an
 * ECDH agreement and a pair id into a 32-byte key. Encrypt and Decrypt use that key with AES-GCM,
 * binding sender, recipient, id and expiry through Aad, so both sides must rebuild the identical
 * string.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talritor.Bridge;

public static class Crypto
{
    /// <summary>
    /// Produces URL-safe Base64 without padding, so the default 32 bytes give 43 characters.
    /// </summary>
    public static string RandomToken(int bytes = 32) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Id() => Guid.NewGuid().ToString("N");
    public static async Task<string> PasswordHash(string password)
    {
        if (password.Length < 12 || password.Length > 256) throw new ArgumentException("程序密码需要 12–256 个字符。");
        var salt = RandomNumberGenerator.GetBytes(16);
        // The stored form has six fields: algorithm, iterations, memory, parallelism, salt and
        // hash.
        var hash = await Derive(password, salt); return "argon2id:3:65536:1:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }
    public static async Task<bool> CheckPassword(string password, string encoded)
    {
        // Applies the same 256-character cap as PasswordHash before any derivation, but enforces
        // no minimum here.
        if (password.Length > 256) return false;
        try
        {
            var parts = encoded.Split(':');
            // Only the exact parameters written by PasswordHash are accepted, and Derive must keep
            // matching them or stored hashes stop verifying.
            if (parts.Length != 6 || parts[0] != "argon2id" || parts[1] != "3" || parts[2] != "65536" || parts[3] != "1") return false;
            var expected = Convert.FromBase64String(parts[5]);
            var actual = await Derive(password, Convert.FromBase64String(parts[4]));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }
    static async Task<byte[]> Derive(string password, byte[] salt)
    {
        using var hasher = new Konscious.Security.Cryptography.Argon2id(Encoding.UTF8.GetBytes(password))
        { Salt = salt, MemorySize = 65536, Iterations = 3, DegreeOfParallelism = 1 };
        return await hasher.GetBytesAsync(32);
    }
    public static bool Verify(string publicKey, string text, string signature)
    {
        try
        {
            var key = Convert.FromBase64String(publicKey);
            var data = Encoding.UTF8.GetBytes(text);
            var sig = Convert.FromBase64String(signature);
            using var ecdsa = ECDsa.Create();
            // A key that ECDsa cannot import raises CryptographicException and falls through to
            // RSA. ECDSA signatures must be DER-encoded.
            try { ecdsa.ImportSubjectPublicKeyInfo(key, out _); return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
            catch (CryptographicException)
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(key, out _);
                // RSA keys below 2048 bits are refused even when the signature checks out.
                return rsa.KeySize >= 2048 && rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { return false; }
    }
    public static bool IsP256(string publicKey)
    {
        // Compares the key's curve OID with a fixed value, and anything unparsable returns false.
        try { using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _); var p = ecdsa.ExportParameters(false); return p.Curve.Oid.Value == "1.2.840.10045.3.1.7"; }
        catch { return false; }
    }
    public static byte[] PairKey(ECParameters own, string peerPublic, string pairId)
    {
        using var local = ECDiffieHellman.Create(own); using var peer = ECDiffieHellman.Create(); peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublic), out _);
        var secret = local.DeriveRawSecretAgreement(peer.PublicKey);
        // The pair id is the HKDF salt and a fixed label is the info, so the same key pair yields
        // a different key per pair id. The raw secret is zeroed afterwards.
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Encoding.UTF8.GetBytes(pairId), Encoding.UTF8.GetBytes("talritor-codex-bridge/v1")); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
    public static string Aad(Envelope e) => $"talritor-codex/v1|{e.From}|{e.To}|{e.Id}|{e.ExpiresAt}";
    public static Envelope Encrypt(byte[] key, string from, string to, string payload)
    {
        // Envelopes expire 120 seconds after creation. Nonce and Ciphertext start empty because
        // Aad reads only the other fields.
        var e = new Envelope(Id(), from, to, Now + 120, "", ""); var nonce = RandomNumberGenerator.GetBytes(12); var data = Encoding.UTF8.GetBytes(payload);
        var cipher = new byte[data.Length]; var tag = new byte[16];
        using var gcm = new AesGcm(key, 16); gcm.Encrypt(nonce, data, cipher, tag, Encoding.UTF8.GetBytes(Aad(e)));
        // The 16-byte tag is appended, so a 5-byte payload becomes 21 bytes before Base64.
        return e with { Nonce = Convert.ToBase64String(nonce), Ciphertext = Convert.ToBase64String((cipher.Concat(tag)).ToArray()) };
    }
    public static string Decrypt(byte[] key, Envelope e)
    {
        // Accepts expiries from now up to 180 seconds ahead, which is 60 seconds beyond what
        // Encrypt sets.
        if (e.ExpiresAt < Now || e.ExpiresAt > Now + 180) throw new CryptographicException("Expired envelope.");
        var joined = Convert.FromBase64String(e.Ciphertext); if (joined.Length < 16) throw new CryptographicException();
        var cipher = new byte[joined.Length - 16];
        // Splits the tag off the end. Any change to an Aad field, the nonce or the tag makes
        // Decrypt throw.
        using var gcm = new AesGcm(key, 16); gcm.Decrypt(Convert.FromBase64String(e.Nonce), joined.AsSpan(0, joined.Length - 16), joined.AsSpan(joined.Length - 16), cipher, Encoding.UTF8.GetBytes(Aad(e)));
        return Encoding.UTF8.GetString(cipher);
    }
}
public sealed record Envelope(string Id, string From, string To, long ExpiresAt, string Nonce, string Ciphertext);
public sealed record DeviceView(string Id, string Name, string Platform, string PublicKey, bool Revoked, long LastSeen, bool BiometricEnabled);
public sealed record PairView(string Id, string PeerId, string PeerName, string PeerPlatform, string PeerPublicKey, string? PeerRole = null);
public sealed record ChallengeView(string Id, string DeviceId, string SigningText, long ExpiresAt);
