/*
 * Turns djay's latest history row into a one-deck snapshot, and only while djay is running; the
 * history faults it expects are reported as source errors.
 */
namespace Bridge.Core;

/// <summary>The history djay keeps: the track it last played, in VDJ's shape — one deck.</summary>
public sealed class DjayReader(IDjayHistory history, Func<bool> isRunning, Func<DateTimeOffset>? now = null) : IDeckReading
{
    readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.Now);

    public Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        // The history is not opened while djay is not running.
        if (!isRunning()) throw new SourceException(SourceError.NotAnswering);
        DjayHistoryItem? item;
        // A refused read becomes NotAllowed; database, file and invalid-operation faults become
        // NotAnswering; any other exception passes through unchanged.
        try { item = history.Latest(); }
        catch (UnauthorizedAccessException) { throw new SourceException(SourceError.NotAllowed); }
        catch (Exception fault) when (fault is Microsoft.Data.Sqlite.SqliteException or IOException or InvalidOperationException)
        { throw new SourceException(SourceError.NotAnswering); }
        // An empty history still counts as an answer: an empty deck, not an error.
        if (item is null) return Task.FromResult(VdjSnapshot.OneDeck());
        var length = SongLength.Of(item.Duration);
        return Task.FromResult(VdjSnapshot.OneDeck(
            new Song(OneDeck.File("djay", item.Artist, item.Title), item.Title, item.Artist, default, default, length),
            OneDeck.OnAir(item.Started, length, now())));
    }
}
