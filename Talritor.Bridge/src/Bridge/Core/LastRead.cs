namespace Bridge.Core;

/// The last value read out of a set of files, with that value reused for as long as every
/// file keeps the size and date it had then. Backends are asked several times a second
/// while djay leaves a file alone; parsing it again per ask is the cost this avoids.
public sealed class LastRead<T>
{
    readonly Lock gate = new();
    (long, DateTime)?[]? stamps;
    T value = default!;

    /// The value for a set of files: the last one, unless any of the files has changed
    /// since, or moved away (a reordered set counts as a change).
    public T Of(IReadOnlyList<string> paths, Func<T> read)
    {
        var now = paths
            .Select(path => new FileInfo(path))
            .Select(file => file.Exists ? ((long, DateTime)?)(file.Length, file.LastWriteTimeUtc) : null)
            .ToArray();
        lock (gate)
        {
            // A missing file stamps as null, so a file appearing or vanishing changes the sequence
            // and forces a new read.
            if (stamps is not null && stamps.AsSpan().SequenceEqual(now))
                return value;
            // The read runs under the lock: concurrent askers wait for one read instead of parsing
            // twice.
            var fresh = read();
            // Stamps are taken before the read, so a write during it makes the next ask read
            // again.
            stamps = now;
            value = fresh;
            return fresh;
        }
    }
}
