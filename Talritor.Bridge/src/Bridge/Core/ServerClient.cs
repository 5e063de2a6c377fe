using System.Text;
using System.Text.Json.Nodes;

namespace Bridge.Core;

/// <summary>Talks to a set-list server as a gig machine. The response shapes are read by hand along the wire contract, and a value the server would refuse anyway is never sent.</summary>
public sealed class ServerClient(
    Uri baseUrl,
    string? key,
    Source source,
    IHttpTransport transport,
    string? agent = null,
    CancellationToken cancel = default) : IGigServer, IBridgeServer
{
    /// <summary>
    /// Every call shares this limit, so a server that stops answering ends as Unavailable rather
    /// than hanging the machine.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>The largest values a play may carry.</summary>
    internal static class Limits
    {
        public const int Text = 300;
        public const int Key = 10;
        public const int Path = 1000;
        public const int Bpm = 400;
        public const int DayMs = 86_400_000;
    }

    /// <summary>The gig set to receive, or none.</summary>
    public async Task<Gig?> CurrentGigAsync(SourceState state = SourceState.Starting, string? program = null)
    {
        // Only the three known states are reported; Starting and anything else send no virtualdj
        // value at all.
        var how = state switch
        {
            SourceState.Connected => "connected",
            SourceState.NotAllowed => "wrong-password",
            SourceState.NotAnswering => "not-answering",
            _ => null,
        };

        var query = new List<(string, string)>();
        if (how is not null) query.Add(("virtualdj", how));
        // VirtualDJ is the default the server assumes, so its source is left off the query.
        if (source != Source.VirtualDJ) query.Add(("source", Sources.Wire(source)));
        if (source == Source.WhatsNowPlaying && program is not null) query.Add(("program", program));

        // A missing gig is the normal no-gig answer, so only GigGone becomes null; every other
        // failure still throws.
        try { return ReadGig(await Call("GET", "/api/bridge/gig", query)); }
        catch (ServerException ex) when (ex.Kind == ServerErrorKind.GigGone) { return null; }
    }

    /// <summary>A gig object; an answer that is not one reads as the server being unavailable.</summary>
    private static Gig ReadGig(byte[] data)
    {
        try
        {
            var gig = JsonNode.Parse(data)!.AsObject();
            // A missing or JSON null screenUrl becomes null, and Gig then derives the screen page
            // from the guest page.
            var screen = (string?)gig["screenUrl"];
            return new((int)gig["id"]!, (string)gig["slug"]!, (string)gig["name"]!, (string)gig["venue"]!,
                (bool)gig["sharing"]!, new Uri((string)gig["url"]!), screen is null ? null : new Uri(screen));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException or FormatException or ArgumentNullException)
        {
            // A missing field, wrong type or bad url all surface as Unavailable, never as a
            // half-built gig.
            throw ServerException.Unavailable;
        }
    }

    /// <summary>Sends plays to the selected gig in one request; those whose id is in <paramref name="hidden"/> are sent hidden.</summary>
    /// <returns>Whether sending is paused, and for each play whether the server took it.</returns>
    public async Task<SentPlays> SendAsync(IReadOnlyList<PlayEvent> events, IReadOnlySet<string> hidden, int gigId)
    {
        // Hidden is decided by id membership, so a play not in the set is sent visible.
        var array = new JsonArray(events.Select(e => (JsonNode)Play(e, hidden.Contains(e.Id))).ToArray());
        var data = await Call("POST", $"/api/bridge/gigs/{gigId}/plays", body: new JsonObject { ["plays"] = array });

        try
        {
            var body = JsonNode.Parse(data)!.AsObject();
            var plays = body["plays"]!.AsArray();
            // An answer without paused reads as not paused; a play is taken only when the server
            // gave it an id.
            return new SentPlays(
                (bool?)body["paused"] ?? false,
                plays.Select(p => new SentPlay((string)p!["eventId"]!, p!["id"] is not null, (bool?)p!["hidden"])).ToList());
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException or ArgumentNullException)
        {
            throw ServerException.Unavailable;
        }
    }

    /// <summary>Hides or restores one play in the selected gig without removing it.</summary>
    public async Task SetHiddenAsync(string eventId, int gigId, bool hidden) =>
        await Call("PATCH", $"/api/bridge/gigs/{gigId}/plays/{Uri.EscapeDataString(eventId)}",
            body: new JsonObject { ["hidden"] = hidden });

    /// <summary>The one place a call to the server is made — the key offered as a bearer only when there is one, the body sent only with one, and an answer that failed at the transport read as not-reachable unless the caller cancelled.</summary>
    internal static async Task<(byte[] Data, int Status)> AskServer(
        Uri baseUrl, string method, string path, string? key, IReadOnlyList<(string, string)> query,
        JsonObject? body, IHttpTransport transport, string? agent = null, CancellationToken cancel = default)
    {
        var url = baseUrl.AbsoluteUri.TrimEnd('/') + path;
        if (query.Count > 0)
            url += "?" + string.Join("&", query.Select(q => $"{Uri.EscapeDataString(q.Item1)}={Uri.EscapeDataString(q.Item2)}"));

        var all = new Dictionary<string, string>();
        // With no key the header is left out entirely rather than sent with an empty bearer.
        if (key is not null) all["Authorization"] = "Bearer " + key;
        if (body is not null) all["Content-Type"] = "application/json";
        if (agent is not null) all["User-Agent"] = agent;

        try
        {
            // The body is UTF-8 JSON, and Content-Type is set only when there is one, so a GET or
            // DELETE carries neither.
            var answer = await transport.SendAsync(new(method, new Uri(url), all, body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString()), Timeout), cancel);
            return (answer.Body, answer.Status);
        }
        catch (Exception) when (!cancel.IsCancellationRequested) { throw ServerException.Unavailable; }
    }

    /// <summary>Ends the selected gig with <c>POST /api/bridge/gigs/{id}/end</c> and an empty body.</summary>
    public async Task EndGigAsync(int gigId) =>
        await Call("POST", $"/api/bridge/gigs/{gigId}/end", body: new JsonObject());

    /// <summary>Removes one play from the selected gig. A gig that is gone is no error here.</summary>
    public async Task RemoveAsync(string eventId, int gigId)
    {
        try
        {
            // The id is escaped so a slash or question mark in it cannot change the path.
            await Call("DELETE", $"/api/bridge/gigs/{gigId}/plays/{Uri.EscapeDataString(eventId)}");
        }
        catch (ServerException ex) when (ex.Kind == ServerErrorKind.GigGone) { }
    }

    /// <summary>Sends one request along the wire contract and answers with its body, or throws the failure its status names.</summary>
    private async Task<byte[]> Call(string method, string path,
        IReadOnlyList<(string, string)>? query = null, JsonObject? body = null)
    {
        var (data, status) = await AskServer(baseUrl, method, path, key, query ?? [], body, transport, agent, cancel);

        // A 404 means GigGone only when the body has a string error; ended true marks GigEnded,
        // and a bare 404 is Unavailable.
        return status is >= 200 and < 300 ? data
            : status switch
            {
                401 => throw ServerException.BadKey,
                400 or 413 => throw ServerException.Refused(ServerMessage(data) ?? "The server refused the songs."),
                403 => throw ServerException.Refused(ServerMessage(data) ?? "The server refused."),
                404 => throw (Parse(data) is { } j && j["error"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                        ? j["ended"] is JsonValue e && e.GetValueKind() == System.Text.Json.JsonValueKind.True
                            ? ServerException.GigEnded
                            : ServerException.GigGone
                        : ServerException.Unavailable),
                _ => throw ServerException.Unavailable,
            };
    }

    /// <summary>The one place a body crosses from bytes to an object — <c>null</c> when there is no body at all or it is not a JSON object.</summary>
    private static JsonObject? Parse(byte[] data)
    {
        // An empty body throws JsonException here and so reads as null, as does a JSON array or
        // string.
        try { return JsonNode.Parse(data) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    internal static string? ServerMessage(byte[] data) =>
        Parse(data) is { } error && error["error"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)v! : null;

    /// <summary>One play entry. The identifier is never cut down.</summary>
    internal static JsonObject Play(PlayEvent e, bool hidden)
    {
        // playedAt is whole milliseconds since the Unix epoch, rounded half away from zero, so 1.5
        // ms becomes 2.
        var play = new JsonObject { ["id"] = e.Id, ["playedAt"] = Math.Round((e.PlayedAt - DateTimeOffset.UnixEpoch).TotalMilliseconds, MidpointRounding.AwayFromZero), ["title"] = Plain(e.Title, Limits.Text) ?? "Unknown song", ["artist"] = Plain(e.Artist, Limits.Text) ?? "Unknown artist" };
        // A BPM that is NaN, infinite, zero or negative, or over 400, is dropped rather than
        // refused by the server.
        if (e.Bpm is { } bpm && double.IsFinite(bpm) && bpm is > 0 and <= Limits.Bpm) play["songBpm"] = bpm;
        // A key is never shortened: one longer than 10 after cleaning is left out, since a cut key
        // would name a different key.
        if (e.Key is { } key && Plain(key, Limits.Key, cut: false) is { } k) play["key"] = k;
        // A file path goes as it is, and only when it is within the cap and not blank.
        if (e.FilePath is { } path && path.Length <= Limits.Path && Plain(path, Limits.Path) is not null) play["filePath"] = path;
        // A duration of a day or more is left out.
        if (e.DurationMs is { } d and > 0 and < Limits.DayMs) play["durationMs"] = d;
        // hidden is only sent when true; its absence means visible.
        if (hidden) play["hidden"] = true;
        return play;
    }

    /// <summary>A metadata string cleaned down to one plain line, within <paramref name="max"/>.</summary>
    internal static string? Plain(string text, int max, bool cut = true)
    {
        var line = new StringBuilder();
        var space = false;
        foreach (var rune in text.EnumerateRunes())
        {
            var v = rune.Value;
            // Bidirectional embedding, override and isolate marks are removed outright, so they
            // cannot reorder the text shown.
            var direction = v is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069;
            if (direction) continue;

            // A control, white space or byte-order mark folds into a single space between words.
            if (Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.Control || Rune.IsWhiteSpace(rune)
                || v == 0xFEFF) { space = true; continue; }
            // Leading spaces are never written and a run of spaces writes one, so "  a \t b "
            // becomes "a b".
            if (space && line.Length > 0) line.Append(' ');
            space = false;
            line.Append(rune.ToString());
        }

        var cleaned = line.ToString();

        // Truncation cuts whole grapheme clusters, so a skin tone or a flag is never split.
        if (cleaned.Length > max)
        {
            // A caller that cannot use a shortened value gets none.
            if (!cut) return null;

            var shortened = new StringBuilder();
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(cleaned);
            // Stops at the first cluster that would pass max, so with max 10 a nine-unit text
            // followed by a two-unit emoji keeps the nine.
            while (elements.MoveNext() && shortened.Length + elements.GetTextElement().Length <= max)
                shortened.Append(elements.GetTextElement());
            // Trimming removes a space left at the cut point; a text that cleans or cuts to
            // nothing returns null.
            cleaned = shortened.ToString().Trim(' ');
        }

        return cleaned.Length > 0 ? cleaned : null;
    }
}
