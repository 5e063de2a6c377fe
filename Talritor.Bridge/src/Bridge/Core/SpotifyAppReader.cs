/*
 * Builds a one-deck snapshot from a media session whose app name contains "Spotify", ignoring
 * case. ReadAsync checks the running callback, then asks for current sessions with IsSpotify as
 * the filter, turning any failure other than cancellation into NotAnswering. A non-blank title
 * becomes a Song with no BPM or key, and the session's playing flag sets audibility.
 */
namespace Bridge.Core;

public sealed class SpotifyAppReader(IMediaSessions sessions, Func<bool> isRunning) : IDeckReading
{
    public async Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        if (!isRunning()) throw new SourceException(SourceError.NotAnswering);
        IReadOnlyList<MediaSession> all;
        try { all = await sessions.CurrentAsync(IsSpotify); }
        catch (Exception error) when (error is not OperationCanceledException)
        { throw new SourceException(SourceError.NotAnswering); }
        // The first entry whose app matches is used, and entries that do not match are skipped
        // here as well.
        var session = all.FirstOrDefault(s => IsSpotify(s.App));
        if (session?.Title?.Trim() is not { Length: > 0 } title)
            return VdjSnapshot.OneDeck();
        var artist = session.Artist?.Trim() is { Length: > 0 } by ? by : null;
        var length = SongLength.Of(session.LengthSeconds);
        return VdjSnapshot.OneDeck(new Song(OneDeck.File("spotify-app", artist, title), title, artist, null, null, length), session.Playing);
    }

    private static bool IsSpotify(string app) => app.Contains("Spotify", StringComparison.OrdinalIgnoreCase);
}
