/*
 * Writes session logs as JSON Lines under a temporary home and checks that LocalUsageScanner
 * totals tokens, requests and estimated cost per date and model. It also checks that the scanner
 * stops when its byte budget runs out, finishes on a later call, and reads no line twice.
 */
using Talritor.Bridge;

namespace Agent.Tests;

public class LocalUsageScannerTests
{
    /// <summary>
    /// One log line: timestamp, type and a raw JSON payload, ending in a newline.
    /// </summary>
    static string Line(string at, string type, string payload) => $$"""{"timestamp":"{{at}}","type":"{{type}}","payload":{{payload}}}""" + "\n";
    static string Turn(string at, string model) => Line(at, "turn_context", $$"""{"model":"{{model}}"}""");
    /// <summary>
    /// Each token count carries one reasoning output token, so three counts on a day add up to 3.
    /// </summary>
    static string Tokens(string at, int input, int cached, int output) =>
        Line(at, "event_msg", "{\"type\":\"token_count\",\"info\":{\"last_token_usage\":{\"input_tokens\":" + input + ",\"cached_input_tokens\":" + cached + ",\"output_tokens\":" + output + ",\"reasoning_output_tokens\":1}}}");

    [Fact]
    public void RowsPerDateAndModelGoOnWhereTheBudgetStopped()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var folder = Directory.CreateDirectory(Path.Combine(home, "sessions", "2026", "12", "01")).FullName;
        // Two gpt-5.4 counts on 12-01 and one house-model count on 12-02, a model the scanner has
        // no price for.
        var first = Turn("2026-12-01T10:00:00Z", "gpt-5.4") + Tokens("2026-12-01T10:00:02Z", 1000, 200, 100) + Tokens("2026-12-01T10:00:04Z", 500, 0, 100)
            + Turn("2026-12-02T09:00:00Z", "house-model") + Tokens("2026-12-02T09:00:10Z", 10, 0, 10);
        File.WriteAllText(Path.Combine(folder, "rollout-a.jsonl"), first);
        // rollout-b ends in a cut-off line, which the scan gets past: its totals hold only the one
        // complete count and the scan finishes.
        File.WriteAllText(Path.Combine(folder, "rollout-b.jsonl"), Turn("2026-12-01T11:00:00Z", "gpt-5.4") + Tokens("2026-12-01T11:00:01Z", 100, 0, 10) + "{\"timestamp\":");
        // A file not named rollout is left out: only two files count as scanned.
        File.WriteAllText(Path.Combine(folder, "notes.jsonl"), Tokens("2026-12-01T11:00:01Z", 9, 0, 9));
        var scanner = new LocalUsageScanner();
        var now = DateTimeOffset.Parse("2026-12-03T00:00:00Z");

        // Half the first file's length as budget cannot cover both files, so the scan stops with
        // both still pending.
        var partial = scanner.Scan(home, now, first.Length / 2);
        Assert.True(partial.Partial);
        Assert.Equal(2, partial.PendingFiles);

        var done = scanner.Scan(home, now, 1 << 20);
        Assert.False(done.Partial);
        Assert.Equal(0, done.PendingFiles);
        Assert.Equal(2, done.ScannedFiles);
        var priced = Assert.Single(done.Days, x => x.Date == "2026-12-01");
        // Input 1000 + 500 + 100 = 1600, cached 200, output 100 + 100 + 10 = 210, and three
        // requests across both files.
        Assert.Equal(("gpt-5.4", 3, 1600, 200, 210, 3), (priced.Model, priced.Requests, priced.InputTokens, priced.CachedInputTokens, priced.OutputTokens, priced.ReasoningOutputTokens));
        Assert.Equal(UsagePricing.Estimate("gpt-5.4", "", 1000, 200, 0, 100) + UsagePricing.Estimate("gpt-5.4", "", 500, 0, 0, 100) + UsagePricing.Estimate("gpt-5.4", "", 100, 0, 0, 10), priced.EquivalentUsd);
        Assert.Equal(0, priced.UnpricedRequests);
        var unpriced = Assert.Single(done.Days, x => x.Date == "2026-12-02");
        Assert.Equal(("house-model", 1, null as decimal?), (unpriced.Model, unpriced.UnpricedRequests, unpriced.EquivalentUsd));
        var rate = Assert.Single(done.OutputRates!, x => x.Model == "gpt-5.4");
        // Two gpt-5.4 turns and 210 output tokens over 5 seconds, 4 from the first turn to its
        // last count plus 1 in rollout-b, giving 42 per second.
        Assert.Equal((2, 210 / 5.0), (rate.Turns, rate.TokensPerSecond));

        // A further call with nothing new reads nothing twice.
        Assert.Equal(done.Days, scanner.Scan(home, now, 1 << 20).Days);
    }
}
