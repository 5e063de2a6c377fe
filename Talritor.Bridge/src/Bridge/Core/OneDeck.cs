namespace Bridge.Core;

/// How long a track is still reported as playing: its whole length after it began
/// and a minute past that, or fifteen minutes when its length is unknown.
public static class OneDeck
{
    public static readonly TimeSpan AfterLength = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan WithoutLength = TimeSpan.FromMinutes(15);

    /// Whether a track that began at since and runs for length (the whole track,
    /// so its end is known) is still on while now: through the track and a
    /// minute past it. Without a length, always on for fifteen minutes.
    public static bool OnAir(DateTimeOffset since, double? length, DateTimeOffset now) =>
        now - since <= (length is { } seconds
            ? TimeSpan.FromSeconds(seconds) + AfterLength
            : WithoutLength);

    /// A track’s file name: its source, then its artist and title.
    public static string File(string source, string artist, string title) =>
        source + ":" + string.Join(" – ", new[] { artist, title }.OfType<string>());
}
