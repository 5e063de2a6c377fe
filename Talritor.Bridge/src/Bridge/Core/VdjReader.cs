using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Bridge.Core;

/// <summary>
/// Reads the loaded decks' details from VirtualDJ through one
/// <see cref="IVdjQuerying"/> client, caching each deck's strings so a song
/// is fetched once. The decks are read one after another.
/// </summary>
public sealed class VdjReader(IVdjQuerying client, IReadOnlyList<int> decks) : IDeckReading
{
    /// <summary>
    /// Each deck's last details, kept until the deck is cleared or holds another song, so a song's
    /// fields are queried once.
    /// </summary>
    private readonly Dictionary<int, Song> details = [];
    /// <summary>
    /// The title each stream deck had at its last poll, compared against the new one to tell one
    /// stream song from the next.
    /// </summary>
    private readonly Dictionary<int, string> streamTitles = [];

    /// <inheritdoc/>
    public async Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        List<DeckSnapshot> snapshots = [];
        foreach (var deck in decks)
        {
            // Every answer passes through Vdj.Known, so an empty or "error:" reply comes back as
            // null and never as text.
            async Task<string?> Ask(string verb) =>
                Vdj.Known(await client.QueryAsync($"deck {deck} {verb}", cancel));

            // Any answer but "yes", including an error or no answer, counts as an empty deck.
            if (await Ask("loaded") is not "yes")
            {
                details.Remove(deck);     // the deck was cleared
                streamTitles.Remove(deck);
                snapshots.Add(new DeckSnapshot(deck, false, false, null));
                continue;
            }

            var audible = await Ask("is_audible") is "yes";
            var filePath = await Ask("get_filepath");

            // A stream has no file, so the deck is keyed by its title, and the
            // title is fetched every poll — a cached stream detail would never
            // change, and what is playing next is the whole point of the feed.
            var streamTitle = filePath is null ? await Ask("get_title") : null;
            // A file deck stays cached while its path is the same; a stream deck (null path) also
            // needs the same title as last poll.
            var unchanged = details.TryGetValue(deck, out var previous) &&
                previous.FilePath == filePath &&
                (filePath is not null || streamTitles.TryGetValue(deck, out var earlier) && earlier == streamTitle);
            // For a file deck this stores null, so that deck will not match a stream title later.
            streamTitles[deck] = streamTitle!;

            if (!unchanged)
            {
                // The stream's title was already fetched above; a file's title is fetched only
                // when the song changed.
                var title = filePath is null ? streamTitle : await Ask("get_title");
                details[deck] = new Song(
                    FilePath: filePath,
                    Title: Vdj.WithRemix(title, await Ask("get_loaded_song 'remix'")),
                    Artist: await Ask("get_artist"),
                    Bpm: Vdj.Number(await Ask("get_loaded_song 'bpm'")),
                    Key: await Ask("get_key"),
                    Length: Vdj.Number(await Ask("get_songlength")));
            }
            snapshots.Add(new DeckSnapshot(deck, true, audible, details[deck]));
        }

        // The active deck is null when VirtualDJ gives no whole number, for example an error
        // answer.
        var active = int.TryParse(
            Vdj.Known(await client.QueryAsync("get_activedeck", cancel)),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
        return new VdjSnapshot(snapshots, active);
    }
}

/// <summary>
/// Helpers that turn VirtualDJ's answers into values.
/// </summary>
internal static class Vdj
{
    public static string? Known(string answer)
    {
        var a = answer.Trim();
        // An empty, blank or "error:" answer means VirtualDJ had no value, so it is returned as
        // null.
        return a.Length == 0 || a.StartsWith("error:", StringComparison.Ordinal) ? null : a;
    }

    /// <summary>
    /// Invariant culture, so "128.5" reads the same on any locale; null or unparsable text gives
    /// null.
    /// </summary>
    public static double? Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// VirtualDJ keeps the mix name in its own field: a remix of a track
    /// would announce as the original without it.
    /// </summary>
    public static string? WithRemix(string? title, string? remix) =>
        title is not null && remix is not null && !title.Contains(remix, StringComparison.InvariantCultureIgnoreCase)
            ? $"{title} ({remix})"
            : title;
}
