/*
 * Builds a 30-day usage report from Codex rollout logs by reading them a piece at a time under one
 * lock. Scan gives each session file, in ordinal path order, whatever is left of one shared byte
 * budget. Read feeds each complete line to Parse, which adds token counts and turn timings to that
 * file's FileState. Those totals persist between calls and are only filtered to the window when
 * the report is built. A file that disappears or shrinks loses them.
 */
using System.Text.Json;

namespace Talritor.Bridge;

/// <summary>
/// Reads the Codex session files under a Codex home (sessions/**/rollout-*.jsonl) at most a byte
/// budget per call. It remembers how far it got in each file, so a later call goes on where the
/// last one stopped, and it reports one row per date and model over the last 30 days.
/// </summary>
public sealed class LocalUsageScanner
{
    const int Window = 30;
    static readonly byte[] Newline = [(byte)'\n'];
    sealed class Totals
    {
        public long Requests, Input, Cached, Output, Reasoning, Unpriced, Turns, RatedTokens;
        public decimal? Usd;
        public double Seconds;
    }
    /// <summary>
    /// Offset is the byte position just past the last newline consumed, so reading always resumes
    /// at a line start; Model and the turn fields carry across lines and calls, so a token count
    /// goes to the model of the latest earlier turn_context, or unknown before any.
    /// </summary>
    sealed class FileState
    {
        public long Offset;
        public string Model = "unknown";
        public DateTimeOffset? TurnAt;
        public (string Date, string Model) TurnKey;
        public bool TurnCounted;
        public readonly Dictionary<(string Date, string Model), Totals> Days = [];
    }
    readonly Dictionary<string, FileState> files = new(StringComparer.Ordinal);
    readonly object gate = new();

    public LocalUsageActivity Scan(string codexHome, DateTimeOffset now, long budgetBytes)
    {
        lock (gate)
        {
            var root = Path.Combine(codexHome, "sessions");
            var paths = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "rollout-*.jsonl", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray()
                : [];
            // Paths no longer found lose their state, so their totals drop out of the report.
            foreach (var gone in files.Keys.Except(paths).ToArray()) files.Remove(gone);
            var pending = 0;
            foreach (var path in paths)
            {
                if (!files.TryGetValue(path, out var file)) files[path] = file = new();
                // Sharing read, write and delete lets Codex keep appending to or removing a file
                // while it is read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than what was read of it was replaced, so it is read again.
                if (stream.Length < file.Offset) files[path] = file = new();
                // Once the shared budget reaches zero, every later file with unread bytes returns
                // not done and counts as pending, while files already read to their end still
                // count as done.
                var (used, done) = Read(stream, file, budgetBytes);
                budgetBytes -= used;
                if (!done) pending++;
            }
            var from = DateOnly.FromDateTime(now.UtcDateTime).AddDays(1 - Window).ToString("yyyy-MM-dd");
            var rows = files.Values.SelectMany(x => x.Days).Where(x => string.CompareOrdinal(x.Key.Date, from) >= 0)
                .GroupBy(x => x.Key, x => x.Value).OrderBy(x => x.Key.Date, StringComparer.Ordinal).ThenBy(x => x.Key.Model, StringComparer.Ordinal).ToArray();
            // A group's Usd is null only if no bucket in it had a price; otherwise missing prices
            // count as zero, so 1.5 and null give 1.5.
            var days = rows.Select(x => new UsageModelDay(x.Key.Date, x.Key.Model, x.Sum(t => t.Requests), x.Sum(t => t.Input), x.Sum(t => t.Cached), 0,
                x.Sum(t => t.Output), x.Sum(t => t.Reasoning), x.Any(t => t.Usd is not null) ? x.Sum(t => t.Usd ?? 0) : null, x.Sum(t => t.Unpriced))).ToArray();
            // Speed is per model over the whole window, tokens divided by seconds: 150 tokens over
            // 10 seconds gives 15. Models with no timed seconds are dropped, which also avoids
            // dividing by zero.
            var rates = rows.GroupBy(x => x.Key.Model, StringComparer.Ordinal)
                .Select(x => (Model: x.Key, Turns: x.Sum(r => r.Sum(t => t.Turns)), Tokens: x.Sum(r => r.Sum(t => t.RatedTokens)), Seconds: x.Sum(r => r.Sum(t => t.Seconds))))
                .Where(x => x.Seconds > 0).Select(x => new UsageOutputRate(x.Model, x.Turns, x.Tokens / x.Seconds)).ToArray();
            return new LocalUsageActivity("local", from, DateOnly.FromDateTime(now.UtcDateTime).ToString("yyyy-MM-dd"), now.ToUnixTimeSeconds(),
                pending > 0, paths.Length, pending, UsagePricing.Date, UsagePricing.Source, days, rates);
        }
    }

    /// <summary>
    /// Consumes whole lines only. Returns the bytes read and whether the file was read to its end;
    /// an unfinished last line is left for a later call and does not keep the file pending.
    /// </summary>
    static (long Used, bool Done) Read(FileStream stream, FileState file, long budget)
    {
        if (file.Offset == stream.Length) return (0, true);
        if (budget <= 0) return (0, false);
        stream.Position = file.Offset;
        var buffer = new byte[(int)Math.Min(1 << 20, budget)];
        using var line = new MemoryStream();
        long used = 0;
        int count;
        while (used < budget && (count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, budget - used))) > 0)
        {
            used += count;
            var start = 0;
            for (int end; (end = buffer.AsSpan(start, count - start).IndexOf(Newline)) >= 0; start += end + 1)
            {
                line.Write(buffer, start, end);
                // GetBuffer hands Parse the stream's own bytes without a copy, so Parse must
                // finish with them before SetLength reuses the stream.
                Parse(file, line.GetBuffer().AsMemory(0, (int)line.Length));
                // Offset moves only past whole lines, so the bytes of an unfinished tail are read
                // again, and charged to the budget again, on the next call.
                file.Offset += line.Length + 1;
                line.SetLength(0);
            }
            line.Write(buffer, start, count - start);
        }
        // Done when only an unfinished tail remains: Offset 90, 10 tail bytes and a 100-byte file
        // give 90 + 10 = 100. If the budget ran out first, the sum falls short and the file stays
        // pending.
        return (used, file.Offset + line.Length == stream.Length);
    }

    static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Missing, non-integer, out-of-range, zero and negative counts all give 0.
    /// </summary>
    static long Count(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0 ? n : 0;

    static void Parse(FileState file, ReadOnlyMemory<byte> text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var e = document.RootElement;
            if (!e.TryGetProperty("timestamp", out var stamp) || !stamp.TryGetDateTimeOffset(out var at) || !e.TryGetProperty("payload", out var payload)) return;
            var type = Text(e, "type");
            // Each turn_context starts a turn and names the model of what follows.
            if (type == "turn_context")
            {
                if (Text(payload, "model") is { Length: > 0 } model) file.Model = model;
                file.TurnAt = at;
                // A turn's speed figures are filed under the UTC date and model at its start, even
                // when its token counts arrive after midnight.
                file.TurnKey = (at.UtcDateTime.ToString("yyyy-MM-dd"), file.Model);
                file.TurnCounted = false;
                return;
            }
            if (type != "event_msg" || Text(payload, "type") != "token_count" || !payload.TryGetProperty("info", out var info) ||
                info.ValueKind != JsonValueKind.Object || !info.TryGetProperty("last_token_usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return;
            var key = (at.UtcDateTime.ToString("yyyy-MM-dd"), file.Model);
            if (!file.Days.TryGetValue(key, out var totals)) file.Days[key] = totals = new();
            long input = Count(usage, "input_tokens"), cached = Count(usage, "cached_input_tokens"), output = Count(usage, "output_tokens");
            totals.Requests++;
            totals.Input += input;
            totals.Cached += cached;
            totals.Output += output;
            totals.Reasoning += Count(usage, "reasoning_output_tokens");
            var price = UsagePricing.Estimate(file.Model, "", input, cached, 0, output, at);
            if (price is null) totals.Unpriced++;
            else totals.Usd = (totals.Usd ?? 0) + price;
            // Output speed counts a turn from its turn_context to its latest token count.
            if (file.TurnAt is { } turnAt && at >= turnAt)
            {
                if (!file.Days.TryGetValue(file.TurnKey, out var turn)) file.Days[file.TurnKey] = turn = new();
                if (!file.TurnCounted) turn.Turns++;
                file.TurnCounted = true;
                turn.RatedTokens += output;
                turn.Seconds += (at - turnAt).TotalSeconds;
                // Moving TurnAt to this event counts each gap once, so the seconds run from
                // turn_context to the latest token count: counts at 4 and 10 seconds with 100 and
                // 50 output tokens give 4 + 6 = 10 seconds and 150 tokens.
                file.TurnAt = at;
            }
        }
        catch (JsonException) { }
    }
}
