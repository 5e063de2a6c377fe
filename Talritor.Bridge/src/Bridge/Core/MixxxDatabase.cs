/*
 * Reads the most recently added track from a Mixxx SQLite database and returns it as a MixxxPlay,
 * or null. Latest picks the first configured path whose file exists. It then passes that path, its
 * "-wal" companion path and Read to LastRead, which decides when Read runs. Read opens the file
 * read-only, runs a query that returns at most one row, and maps the columns to the record by
 * position.
 */
using Microsoft.Data.Sqlite;

namespace Bridge.Core;

public sealed class MixxxDatabase(IReadOnlyList<string>? paths = null) : IMixxxHistory
{
    private readonly IReadOnlyList<string> paths = paths ?? DefaultPaths;
    private readonly LastRead<MixxxPlay> last = new();

    public static IReadOnlyList<string> DefaultPaths =>
        [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mixxx", "mixxxdb.sqlite")];

    public MixxxPlay? Latest()
    {
        // Paths are tried in order and the first existing file wins; with none existing, Latest
        // returns null without calling LastRead.
        var path = paths.FirstOrDefault(File.Exists);
        if (path is null) return null;
        return last.Of([path, path + "-wal"], () => Read(path));
    }

    private static MixxxPlay? Read(string path)
    {
        // Read-only mode keeps the reader from writing. Turning pooling off lets the file be
        // released when the using block ends. The timeout bounds how long a command may wait.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1 }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Query;
        using var row = command.ExecuteReader();
        // No row, or a null added time in column 6, yields null instead of a record.
        if (!row.Read() || row.IsDBNull(6)) return null;
        // Column 6 is strftime('%s') text counting Unix seconds, so "60" becomes one minute past
        // the epoch; the invariant culture keeps parsing independent of locale.
        var added = DateTimeOffset.FromUnixTimeSeconds(long.Parse(row.GetString(6),
            System.Globalization.CultureInfo.InvariantCulture));
        return new(
            Text(row, 0),
            Text(row, 1),
            Number(row, 2),
            Number(row, 3) is { } id ? (int)id : null,
            Number(row, 4),
            Text(row, 5),
            added);
    }

    private static string? Text(SqliteDataReader row, int column) =>
        row.IsDBNull(column) ? null : row.GetString(column);

    private static double? Number(SqliteDataReader row, int column) =>
        row.IsDBNull(column) ? null : row.GetDouble(column);

    /// <summary>
    /// Takes the newest entry from playlists with hidden = 2, breaking ties on added time by the
    /// higher PlaylistTracks id. The LEFT JOIN keeps tracks that have no location row and leaves
    /// their location null.
    /// </summary>
    private const string Query = """
        SELECT library.title, library.artist, library.bpm, library.key_id, library.duration, track_locations.location,
               strftime('%s', PlaylistTracks.pl_datetime_added)
        FROM PlaylistTracks
        JOIN Playlists ON Playlists.id = PlaylistTracks.playlist_id
        JOIN library ON library.id = PlaylistTracks.track_id
        LEFT JOIN track_locations ON track_locations.id = library.location
        WHERE Playlists.hidden = 2 AND PlaylistTracks.pl_datetime_added IS NOT NULL
        ORDER BY PlaylistTracks.pl_datetime_added DESC, PlaylistTracks.id DESC
        LIMIT 1
        """;
}
