using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Bridge.Core;

/// <summary>The rules of pairing: which codes and servers are accepted, and the exchange of
/// a code for a server-confirmed account.</summary>
public static class Pairing
{
    public const string DefaultServer = "https://music-service.example";

    /// <summary>
    /// The alphabet leaves out L, O, 0 and 1, so ambiguous letters and digits are refused.
    /// </summary>
    const string Characters = "ABCDEFGHIJKMNPQRSTUVWXYZ23456789";
    static readonly int[] Lengths = [8, 6];

    public const string UnsafeServer =
        "The server’s address needs HTTPS (plain HTTP only to this computer: 127.0.0.1 or localhost).";

    /// A typed code, cleaned: spaces and dashes thrown away, upper case, and accepted only when
    /// it could be one - eight characters or six, all from the code alphabet.
    public static string? Code(string typed)
    {
        // Case is folded first, so "ab-cd 2345" cleans to "ABCD2345", eight characters and
        // accepted.
        var code = string.Concat(typed.ToUpperInvariant().Where(
            c => !char.IsWhiteSpace(c) && c != '-'));
        return Lengths.Contains(code.Length) && code.All(Characters.Contains) ? code : null;
    }

    /// The code carried by a playlisttools-bridge://pair?code= address, if it carries a valid one.
    public static string? CodeIn(string link)
    {
        // Only the playlisttools-bridge scheme with host "pair" is read; anything else gives null,
        // never a code.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var url)
            || url.Scheme != "playlisttools-bridge" || url.Host != "pair")
            return null;
        var value = HttpUtility.ParseQueryString(url.Query)["code"];
        return value is null ? null : Code(value);
    }

    /// The server this copy pairs against: the advanced box, typed, or the default.
    public static string Server(bool advanced, string custom) =>
        advanced && custom.Trim().Length > 0 ? custom.Trim() : DefaultServer;

    /// Whether a server address is allowed at all: absolute and without user information, over
    /// HTTPS, or over plain HTTP only to this computer’s local test server. A pairing code
    /// must never be accepted over a plain webpage, and never carried to somebody else.
    public static bool IsSafe(string server) =>
        Uri.TryCreate(server, UriKind.Absolute, out var url)
        && url.Host.Length > 0 && url.UserInfo.Length == 0
        && (url.Scheme == "https"
            || (url.Scheme == "http" && url.Host is "127.0.0.1" or "localhost"));

    /// The server address as a link to open, given only when it is safe; null otherwise.
    public static Uri? SafeLink(Uri? url) =>
        url is not null && IsSafe(url.AbsoluteUri) ? url : null;

    /// What a failed pairing may say: a message only the server declares - a malformed or
    /// unknown code, rate limiting - or one that tells you to try again; never an internal detail.
    public static string Message(Exception error) =>
        error is ServerException { Kind: ServerErrorKind.Refused } refused
            ? refused.Refusal ?? "Playlist Tools didn’t answer. Check the connection and try again."
            : "Playlist Tools didn’t answer. Check the connection and try again.";

    /// Pairs with the server: exchanges the pairing code for a long-lived key. Only a
    /// server-confirmed account is returned; a missing or malformed name is a failure, never
    /// an empty account.
    public static async Task<Paired> PairAsync(string code, Uri server, IHttpTransport transport)
    {
        // The check runs before any request, so a code never leaves for an unsafe address.
        if (!IsSafe(server.AbsoluteUri))
            throw ServerException.Refused(UnsafeServer);

        var (answer, status) = await ServerClient.AskServer(
            server, "POST", "/api/bridge/pair", null, [], new JsonObject { ["code"] = code }, transport);

        if (status is >= 200 and < 300)
        {
            try
            {
                // Key and name must both be strings; gig may be missing. Anything else, or
                // unparseable JSON, falls through to Unavailable.
                if (JsonNode.Parse(answer) is JsonObject json
                    && (string?)json["key"] is { } key
                    && (string?)json["name"] is { } name)
                    return new Paired(key, name, (string?)json["gig"]);
            }
            catch (JsonException)
            {
            }
            throw ServerException.Unavailable;
        }
        // Only these statuses are refusals whose server message may be shown; every other status
        // reads as the server not answering.
        if (status is 400 or 404 or 429)
            throw ServerException.Refused(ServerClient.ServerMessage(answer) ?? "That code doesn’t work.");
        throw ServerException.Unavailable;
    }
}
