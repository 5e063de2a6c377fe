using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Bridge.Core;

/// <summary>
/// The song a DJ program announced, as the What's Now Playing server knew it.
/// </summary>
public sealed record WhatsNowPlayingSong(
    string? Title,
    string? Artist,
    string? File,
    double? Bpm,
    string? Key,
    double? Length,
    DateTimeOffset? Started,
    string? Program)
{
    /// <summary>
    /// The programs the wire records by short names, with the names we show.
    /// An agent that is not a key here is never shown raw.
    /// </summary>
    private static readonly Dictionary<string, string> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["serato"] = "Serato", ["serato3"] = "Serato", ["traktor"] = "Traktor",
        ["rekordbox"] = "rekordbox", ["denon"] = "Engine DJ", ["djaypro"] = "djay",
        ["djuced"] = "DJUCED", ["virtualdj"] = "VirtualDJ", ["jriver"] = "JRiver",
        ["icecast"] = "Icecast", ["earshot"] = "EarShot",
    };

    /// <summary>The friendly name of an agent the wire records by its short
    /// name, if it is one we know.</summary>
    public static string? ProgramName(string? agent) =>
        agent is not null && Programs.TryGetValue(agent, out var program) ? program : null;

    /// <summary>The song in one answer's object, or <c>null</c> when it has
    /// no title. Every other field may be missing.</summary>
    public static WhatsNowPlayingSong? Parse(JsonObject json)
    {
        // An answer without a usable title is no song, and none of its other fields are read.
        if (Text("title") is not { } title)
            return null;
        // A received time with no offset is taken as UTC; an unparsable time leaves Started null
        // so the reader falls back to when it first saw the song.
        var started = Text("track_received") is { } at &&
            DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var received)
            ? received : (DateTimeOffset?)null;
        return new WhatsNowPlayingSong(title, Text("artist"),
            Text("filename") ?? OneDeck.File("whatsnowplaying", Text("artist"), title),
            Number("bpm"), Text("key"), SongLength.Of(Number("duration")), started,
            ProgramName(Text("source_agent_name")));

        // Only non-blank strings count; a number, null or whitespace value reads as missing.
        string? Text(string key) =>
            json[key] is JsonValue { } value && value.GetValueKind() == JsonValueKind.String
            && value.GetValue<string>().Trim() is { Length: > 0 } text
                ? text : null;

        // Numbers may come as JSON numbers or as strings; zero, negative, NaN and infinity all
        // read as missing.
        double? Number(string key) => json[key] switch
        {
            JsonValue { } value when value.GetValueKind() == JsonValueKind.Number => value.GetValue<double>(),
            JsonValue { } value when value.GetValueKind() == JsonValueKind.String &&
                double.TryParse(value.GetValue<string>().Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                => parsed,
            _ => (double?)null,
        } is { } n && n > 0 && double.IsFinite(n)
            ? n : null;
    }
}

/// <summary>
/// The What's Now Playing server on this machine, asked over HTTP for the
/// song it last saw.
/// </summary>
public sealed class WhatsNowPlayingServer(IHttpTransport transport) : IWhatsNowPlayingFeed
{
    /// <summary>Where the server listens.</summary>
    private static readonly Uri Address = new("http://127.0.0.1:8899/v1/last");

    /// <inheritdoc/>
    public async Task<byte[]> LastAsync()
    {
        // The server is asked with no cancellation token; only the timeout of 1.5 seconds ends a
        // slow answer.
        var answer = await transport.SendAsync(
            new HttpCall("GET", Address, new Dictionary<string, string>(), null, Timeout), default);
        return answer.Status is 200
            ? answer.Body
            : throw new HttpRequestException($"What's Now Playing answered {answer.Status}");
    }

    /// <summary>How long an ask waits on the server.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1.5);
}

/// <summary>
/// What's Now Playing's server as a read of the bridge: one deck, the
/// server's output. The server is asked at most every two seconds, and an
/// answer equal to the last one is not parsed again.
/// </summary>
public sealed class WhatsNowPlayingReader(IWhatsNowPlayingFeed feed, Func<DateTimeOffset>? now = null)
    : IDeckReading
{
    /// <summary>How often the server is asked.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    private readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.Now);
    /// <summary>
    /// Polls are serialized, so two callers never ask the server or update the cached song at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset? askedAt;
    private bool answering = true;
    private WhatsNowPlayingSong? song;
    private DateTimeOffset? firstSeen;
    private byte[]? lastAnswer;

    /// <inheritdoc/>
    public async Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default)
    {
        await gate.WaitAsync(cancel);
        try
        {
            var at = now();
            // Between asks, the cached song or failure is answered again; for example, polls at 0
            // s, 1 s and 2 s ask the server only at 0 s and 2 s.
            if (askedAt is null || at - askedAt.Value >= Every)
            {
                askedAt = at;
                try
                {
                    var answer = await feed.LastAsync();
                    // After a failure the answer is always parsed again, even when its bytes match
                    // the last good one.
                    if (!answering || lastAnswer is null || !answer.AsSpan().SequenceEqual(lastAnswer))
                    {
                        // Cleared before parsing, so an answer that fails to parse is never taken
                        // as the last good one.
                        lastAnswer = null;
                        var parsed = JsonNode.Parse(answer) as JsonObject
                                     ?? throw new JsonException("not an object");
                        var current = WhatsNowPlayingSong.Parse(parsed);
                        // A new file or title restarts the on-air clock; the same song answered
                        // again keeps its first-seen time.
                        if (current?.File != song?.File || current?.Title != song?.Title)
                            firstSeen = at;
                        song = current;
                        answering = true;
                        lastAnswer = answer;
                    }
                }
                catch (Exception e) when (e is HttpRequestException or JsonException or IOException
                    or OperationCanceledException)
                {
                    // A failed ask drops the song, and every poll until the next ask reports the
                    // server as not answering.
                    song = null;
                    answering = false;
                }
            }
            if (!answering)
                throw new SourceException(SourceError.NotAnswering);
            if (song is null)
                return VdjSnapshot.OneDeck(null, false, null);
            return VdjSnapshot.OneDeck(
                new Song(song.File, song.Title, song.Artist, song.Bpm, song.Key, song.Length),
                OneDeck.OnAir(song.Started ?? firstSeen ?? at, song.Length, at),
                song.Program);
        }
        finally
        {
            gate.Release();
        }
    }
}
