using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Core;

/// <summary>
/// Reads and writes the settings file — including every rule about what it may
/// contain. The shell that displays the bridge says where the file is; it does
/// not parse, default or repair it. Missing is not broken: a file that is missing
/// or cannot be read gives the defaults.
///
/// The file is JSON under Json.Web's rules — every field optional, unknown
/// fields ignored, load tolerant and save strict, the same spelling both ways.
/// What it holds is where the server is, whether those settings show, what was
/// paired as the last time, the source and its port, the decks, when a song
/// counts, whether the bridge is sharing and whether it starts with Windows;
/// the bridge key and the password are kept with the system's credentials.
/// </summary>
public static class SettingsFile
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; nulls are left out on write,
    /// so an unset field stays absent and loads back as the default.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// These account names are how the secrets are found again; renaming one leaves an already
    /// stored key or password unread.
    /// </summary>
    public const string KeyAccount = "bridge-key";
    public const string PasswordAccount = "virtualdj-password";

    public static BridgeSettings Load(string file, ICredentialItems credentials)
    {
        // File.Exists is not asked first: whatever it said could be true for a second and
        // false the next. A file that cannot be read or parsed gives the defaults.
        Saved? saved = null;
        try
        {
            // A file holding only "null" deserializes to null and so also gives the defaults.
            saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // a file that cannot be read, or one that does not read as these settings,
            // is still one this bridge starts with
        }

        // The server URL is settled first because the Advanced rule is decided against it.
        var defaults = new BridgeSettings();
        var serverUrl = saved?.ServerUrl ?? defaults.ServerUrl;
        return new BridgeSettings
        {
            ServerUrl = serverUrl,
            Advanced = SettingsRules.Advanced(saved?.Advanced, serverUrl),
            Key = credentials.Read(KeyAccount) ?? "",
            PairedAs = saved?.PairedAs ?? defaults.PairedAs,
            Source = Sources.FromWire(saved?.Source) ?? defaults.Source,
            VdjPort = saved?.VdjPort ?? defaults.VdjPort,
            VdjPassword = credentials.Read(PasswordAccount) ?? "",
            Decks = SettingsRules.Decks(saved?.Decks),
            CountAfter = SettingsRules.CountAfter(saved?.CountAfter),
            Sharing = saved?.Sharing ?? defaults.Sharing,
            StartWithWindows = saved?.StartWithWindows ?? defaults.StartWithWindows,
        };
    }

    public static void Save(BridgeSettings settings, string file, ICredentialItems credentials)
    {
        var saved = new Saved(
            settings.ServerUrl,
            settings.Advanced,
            settings.PairedAs,
            Sources.Wire(settings.Source),
            settings.VdjPort,
            settings.Decks,
            settings.CountAfter,
            settings.Sharing,
            settings.StartWithWindows);

        // The file holds the non-secret settings being written out whole; the two secrets are
        // never in it and only ever go where the system keeps them. The file goes first, and
        // the secrets are written even when it could not be.
        Exception? fileFailure = null;
        try
        {
            // Creates the folder on a first save; a bare file name resolves against the working
            // directory rather than giving a null folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            var temp = file + ".new";
            // Written beside the target and then moved over it, so a crash mid-write leaves the
            // old file whole rather than a half-written one.
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(saved, Json));
            File.Move(temp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held back rather than thrown, so the secrets below are still written when the file
            // was not.
            fileFailure = ex;
        }

        Secrets.Write(settings.Key, KeyAccount, credentials);
        Secrets.Write(settings.VdjPassword, PasswordAccount, credentials);

        if (fileFailure is not null)
        {
            // Thrown only after both secrets are written; a failure inside Secrets.Write itself
            // escapes at once and skips this.
            throw new SettingsNotSavedException(fileFailure);
        }
    }

    // Every field is optional: a field that is missing is a field that was left unset.
    private sealed record Saved(
        string ServerUrl,
        bool? Advanced,
        string PairedAs,
        string? Source,
        int? VdjPort,
        int? Decks,
        int? CountAfter,
        bool? Sharing,
        bool? StartWithWindows);
}
