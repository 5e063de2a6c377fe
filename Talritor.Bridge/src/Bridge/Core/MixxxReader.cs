/*
 * Turns the newest Mixxx history entry into a one-deck snapshot. ReadAsync first checks the
 * running callback, then reads the history, mapping access errors to NotAllowed and database, I/O
 * and parse errors to NotAnswering. An entry without a usable title gives an empty deck. Otherwise
 * the Song uses trimmed text, a BPM only if positive, a key name from Key and a length, while
 * OneDeck.OnAir judges audibility from the added time, that length and the current time.
 */
namespace Bridge.Core;

public sealed class MixxxReader(IMixxxHistory history, Func<bool> isRunning, Func<DateTimeOffset>? now = null) : IDeckReading
{
    public Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        if (!isRunning()) throw new SourceException(SourceError.NotAnswering);
        MixxxPlay? play;
        try { play = history.Latest(); }
        catch (UnauthorizedAccessException) { throw new SourceException(SourceError.NotAllowed); }
        catch (Exception error) when (error is Microsoft.Data.Sqlite.SqliteException or IOException or InvalidOperationException or FormatException)
        { throw new SourceException(SourceError.NotAnswering); }
        if (play is null || Text(play.Title) is not { } title) return Task.FromResult(VdjSnapshot.OneDeck());
        var artist = Text(play.Artist);
        var length = SongLength.Of(play.Duration);
        var onAir = OneDeck.OnAir(play.Added, length, (now ?? (() => DateTimeOffset.Now))());
        return Task.FromResult(VdjSnapshot.OneDeck(new Song(
            Text(play.Location) ?? OneDeck.File("mixxx", artist, title), title, artist,
            play.Bpm is > 0 ? play.Bpm : null, Key(play.KeyId), length), onAir));
    }

    // Mixxx numbers keys 1 to 12 for the majors from C upwards and 13 to 24 for the minors;
    // anything else is no key.
    public static string? Key(int? id) => id is >= 1 and <= 12 ? Keys[id.Value - 1] : id is >= 13 and <= 24 ? Keys[id.Value - 13] + "m" : null;

    /// <summary>
    /// Indexed by id minus 1 for majors and id minus 13 for minors; for example, 14 gives "Db" plus
    /// "m", which is "Dbm".
    /// </summary>
    private static readonly string[] Keys =
    [
        "C", "Db", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"
    ];

    /// <summary>
    /// Trims the text and turns empty or whitespace-only text into null, so a blank title counts as
    /// missing.
    /// </summary>
    private static string? Text(string? value)
    {
        var words = value?.Trim();
        return words is null or [] ? null : words;
    }
}
