using Microsoft.Data.Sqlite;

namespace Bridge.Core;

/// Reads what is playing in djay from its own media library: a SQLite database
/// where each history item is one value in database2.data.
public sealed class DjayDatabase : IDjayHistory
{
    /// <summary>
    /// Newest fifty rows by rowid; the item with the latest start among them wins, so rows written
    /// out of order still give the right track.
    /// </summary>
    const string Query =
        "SELECT data FROM database2 WHERE collection = 'historySessionItems' ORDER BY rowid DESC LIMIT 50";

    readonly IReadOnlyList<string> paths;
    readonly LastRead<DjayHistoryItem> last;

    public DjayDatabase(IReadOnlyList<string>? paths = null)
    {
        this.paths = paths ?? DefaultPaths;
        last = new LastRead<DjayHistoryItem>();
    }

    /// The places djay keeps its media library, in the order they are tried.
    public static IReadOnlyList<string> DefaultPaths

    {
        get
        {
            var library = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music", "djay");
            return [
                Path.Combine(library, "djay Media Library", "MediaLibrary.db"),
                Path.Combine(library, "djay Media Library.djayMediaLibrary", "MediaLibrary.db"),
            ];
        }
    }

    /// The most recent history item, present only while djay stores its library there.
    public DjayHistoryItem? Latest()
    {
        // The first existing path wins; with none, nothing is read and null is returned.
        var file = paths.FirstOrDefault(File.Exists);
        if (file is null)
            return null;
        // The write-ahead file is stamped as well, since djay can add history there while the main
        // file keeps its size and date.
        return last.Of([file, file + "-wal"], () => Read(file));
    }

    static DjayHistoryItem? Read(string path)
    {
        // Read-only and short-tempered: djay holds the database while it runs.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 1,
        }.ToString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = Query;
        using var rows = command.ExecuteReader();
        DjayHistoryItem? newest = null;
        while (rows.Read())
        {
            // Null data rows are skipped; a row that decodes to null is ignored, so an empty or
            // unreadable window gives null.
            if (rows.IsDBNull(0))
                continue;
            var item = DjayHistoryItem.Decode((byte[])rows.GetValue(0));
            if (item is not null && (newest is null || item.Started > newest.Started))
                newest = item;
        }
        return newest;
    }
}
