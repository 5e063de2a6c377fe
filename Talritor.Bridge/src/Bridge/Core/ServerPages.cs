namespace Bridge.Core;

/// <summary>Where the two server pages for a machine's server are.</summary>
public static class ServerPages
{
    /// <summary>The guide's machine section. <c>null</c> when the origin cannot hold a guide (an empty or malformed server).</summary>
    public static Uri? Guide(string server) => Page(server, "/guide#guest");

    /// <summary>The list of gigs.</summary>
    public static Uri? Gigs(string server) => Page(server, "/#djsets");

    private static Uri? Page(string server, string path)
    {
        var origin = server.EndsWith('/') ? server[..^1] : server;
        // A value that parses but has no host, such as a relative path or a bare scheme, gives
        // null rather than a broken link.
        return origin.Length > 0 && Uri.TryCreate(origin + path, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri : null;
    }
}
