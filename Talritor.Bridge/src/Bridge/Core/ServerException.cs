namespace Bridge.Core;

/// <summary>A call to the server that did not succeed, and why.</summary>
public sealed class ServerException : Exception
{
    /// <summary>
    /// The message falls back to the kind's name, so an error without the server's words still
    /// reads as BadKey, GigGone and so on.
    /// </summary>
    private ServerException(ServerErrorKind kind, string? refusal) : base(refusal ?? kind.ToString())
    {
        Kind = kind;
        // Refusal stays null for every kind but Refused, so callers can tell the server's words
        // from the fallback message.
        Refusal = refusal;
    }

    /// <summary>What went wrong.</summary>
    public ServerErrorKind Kind { get; }

    /// <summary>The server's own words for a refusal, when there are any.</summary>
    public string? Refusal { get; }

    /// <summary>The key was not accepted.</summary>
    public static ServerException BadKey => new(ServerErrorKind.BadKey, null);

    /// <summary>The gig is not there.</summary>
    public static ServerException GigGone => new(ServerErrorKind.GigGone, null);

    /// <summary>The gig has ended.</summary>
    public static ServerException GigEnded => new(ServerErrorKind.GigEnded, null);

    /// <summary>The server could not be reached or gave an answer that could not be read.</summary>
    public static ServerException Unavailable => new(ServerErrorKind.Unavailable, null);

    /// <summary>The server refused the request, with <paramref name="message"/> as its reason.</summary>
    public static ServerException Refused(string message) => new(ServerErrorKind.Refused, message);
}
