using System.Text.RegularExpressions;

namespace Bridge.Core;

/// Turns on-air time into plays. One deck live at once is on-air outright; two that overlap,
/// say a crossfade, is on-air only on the one sitting on the master output.
public sealed class PlayDetector(TimeSpan? countAfter = null, Func<string>? newId = null)
{
    public TimeSpan CountAfter { get; } = countAfter ?? TimeSpan.FromSeconds(10);

    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);

    private sealed class Track(string? filePath, string? title)
    {
        public string? FilePath { get; } = filePath;
        public string? Title { get; } = title;
        public TimeSpan OnAir { get; set; }
        public DateTimeOffset? Since { get; set; }
        public bool Counted { get; set; }
    }

    private readonly Dictionary<int, Track> tracks = [];
    private readonly Func<string> newId = newId ?? (() => Guid.NewGuid().ToString().ToUpperInvariant());
    private DateTimeOffset? last;

    public static IReadOnlyList<int> OnAir(VdjSnapshot snapshot)
    {
        var live = snapshot.Decks.Where(d => d.Loaded && d.Audible).Select(d => d.Deck).ToList();
        // With two or more live decks only the master counts; if the master isn't among them, none
        // is on air.
        return live.Count > 1
            ? live.Where(d => d == snapshot.MasterDeck).ToList()
            : live;
    }

    public IReadOnlyList<PlayEvent> Observe(VdjSnapshot snapshot, DateTimeOffset now)
    {
        var step = last is { } previous ? now - previous : TimeSpan.Zero;
        last = now;
        // A gap over five seconds or a clock going back adds nothing, so a stalled poll or sleep
        // can't count a play.
        var elapsed = step > TimeSpan.Zero && step <= MaxStep ? step : TimeSpan.Zero;
        var onAir = OnAir(snapshot).ToHashSet();
        var fresh = new List<PlayEvent>();

        foreach (var deck in snapshot.Decks)
        {
            if (!deck.Loaded || deck.Song is not { } song)
            {
                // Unloading forgets the deck, so reloading the same song can count again.
                tracks.Remove(deck.Deck);
                continue;
            }

            // FilePath is the identity; Title only stands in where a track has no path at all.
            if (!tracks.TryGetValue(deck.Deck, out var track)
                || track.FilePath != song.FilePath
                || (song.FilePath is null && track.Title != song.Title))
            {
                track = new Track(song.FilePath, song.Title);
                tracks[deck.Deck] = track;
            }

            if (onAir.Contains(deck.Deck))
            {
                // PlayedAt is the first on-air moment, not when the threshold was crossed; it
                // stays set even after the deck leaves the air.
                var since = track.Since ??= now;
                track.OnAir += elapsed;

                // Counted makes a track yield at most one play while it stays loaded; a new file
                // or unload starts over.
                if (track.OnAir >= CountAfter && !track.Counted)
                {
                    track.Counted = true;
                    fresh.Add(Event(song, since));
                }
            }
        }

        return fresh;
    }

    private PlayEvent Event(Song song, DateTimeOffset playedAt) => new(
        newId(),
        playedAt,
        song.Title ?? (song.FilePath is { } path ? FileName(path) : null) ?? "Unknown song",
        song.Artist ?? "Unknown artist",
        song.Bpm,
        song.Key,
        song.FilePath is { } file ? FileKey.Of(file) : null,
        SongLength.Milliseconds(song.LengthSeconds));

    /// "E:/Music/Daft Punk/Around the World.mp3" -> "Around the World".
    public static string FileName(string path)
    {
        // Takes text after the last slash of either kind; "a/b.mp3" gives "b.mp3".
        var name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        var dot = name.LastIndexOf('.');
        // dot > 0 keeps names like ".hidden" whole instead of emptying them.
        return dot > 0 ? name[..dot] : name;
    }
}

/// A file's key: URIs other than file: stand, anything else becomes
/// "sha256:" over its UTF-8 bytes with the '\' kept.
public static partial class FileKey
{
    /// <summary>
    /// Two or more characters before the colon, so a drive letter like "E:" isn't taken for a
    /// scheme.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.-]+:")]
    private static partial Regex Link();

    public static string Of(string path) =>
        Link().IsMatch(path) && !path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? path
            : $"sha256:{Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path)))}";
}
