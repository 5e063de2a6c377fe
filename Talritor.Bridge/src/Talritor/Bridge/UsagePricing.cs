/*
 * Estimates the cost of one model call from token counts using a fixed per-model rate table.
 * Estimate resolves the model name, falling back to the name without a trailing date suffix. It
 * then checks the counts and applies long-context, output and tier multipliers. An unknown model,
 * invalid counts or an unsupported tier yields null rather than a price.
 */
using System.Text.RegularExpressions;

namespace Talritor.Bridge;

public static class UsagePricing
{
    public const string Date = "2026-11-20";

    public const string Source = "https://developers.openai.com/api/docs/pricing";

    /// <summary>
    /// Rates are per million tokens, since Estimate divides the total by one million. A LongAt of
    /// zero disables the long-context surcharge, and Fast is the multiplier for the fast and
    /// priority tiers.
    /// </summary>
    private sealed record Rate(
        decimal Input,
        decimal Cached,
        decimal Write,
        decimal Output,
        long LongAt = 0,
        decimal Fast = 2);

    private static readonly Dictionary<string, Rate> Rates = new(StringComparer.Ordinal)
    {
        ["gpt-6.2-sol"] = new(2, .1m, 2.5m, 10),
        ["gpt-6.2-astra"] = new(8, .4m, 10, 40),
        ["gpt-6-astra"] = new(10, 1, 12.5m, 50, 272_000),
        ["gpt-6.1-sol"] = new(2, .1m, 2.5m, 10, 272_000),
        ["gpt-6.1-terra"] = new(1, .05m, 1.25m, 5, 272_000),
        ["gpt-6-sol"] = new(2, .2m, 2.5m, 10, 272_000),
        ["gpt-6-luna"] = new(.1m, .01m, .125m, .5m, 272_000),
        ["gpt-5.6-sol"] = new(4, .4m, 5, 20, 272_000),
        ["gpt-5.6-terra"] = new(2, .2m, 2.5m, 12, 272_000),
        ["gpt-5.6-luna"] = new(.2m, .02m, .25m, 1.2m, 272_000),
        ["gpt-5.5"] = new(5, .5m, 0, 30, 272_000, 2.5m),
        ["gpt-5.4"] = new(2.5m, .25m, 0, 15, 272_000),
        ["gpt-5.4-mini"] = new(.75m, .075m, 0, 4.5m),
        ["gpt-5.4-nano"] = new(.2m, .02m, 0, 1.25m),
        ["gpt-5.3-codex"] = new(1.75m, .175m, 0, 14),
        ["gpt-5.2"] = new(1.75m, .175m, 0, 14),
        ["gpt-5.1"] = new(1.25m, .125m, 0, 10),
        ["gpt-5"] = new(1.25m, .125m, 0, 10),
        ["gpt-5-mini"] = new(.25m, .025m, 0, 2, 0, 1.8m),
        ["gpt-5-nano"] = new(.05m, .005m, 0, .4m),
        ["gpt-4.1"] = new(2, .5m, 0, 8, 0, 1.75m),
        ["gpt-4.1-mini"] = new(.4m, .1m, 0, 1.6m, 0, 1.75m),
        ["gpt-4o"] = new(2.5m, 1.25m, 0, 10, 0, 1.7m),
        ["gpt-4o-mini"] = new(.15m, .075m, 0, .6m, 0, 5m / 3),
        ["o3"] = new(2, .5m, 0, 8, 0, 1.75m)
    };

    public static decimal? Estimate(
        string model,
        string tier,
        long input,
        long cached,
        long write,
        long output,
        DateTimeOffset? observedAt = null)
    {
        if (!Rates.TryGetValue(model, out var rate))
        {
            // A name ending in -dddd-dd-dd is retried without that suffix, and model is reassigned
            // so the name checks below match the base name.
            var match = Regex.Match(model, @"^(.*)-\d{4}-\d{2}-\d{2}$");
            if (!match.Success || !Rates.TryGetValue(match.Groups[1].Value, out rate))
                return null;
            model = match.Groups[1].Value;
        }
        // Cached and write counts are parts of input, so the uncached input is input minus both.
        // Writes are rejected for models whose write rate is zero.
        if (input < 0 || cached < 0 || write < 0 || output < 0
            || cached > input || write > input - cached
            || write > 0 && rate.Write == 0)
            return null;

        // Above LongAt, all input prices double and output rises by half.
        var large = rate.LongAt > 0 && input > rate.LongAt;
        if (large && tier is "fast" or "priority" && model is "gpt-5.4" or "gpt-5.5") return null;
        var context = large ? 2m : 1m;
        var outputMultiplier = large ? 1.5m : 1m;
        var gpt62 = model is "gpt-6.2-sol" or "gpt-6.2-astra";
        // Ultrafast costs 3x before a fixed cutoff instant and 6x after it, judged at observedAt
        // or else now. Unrecognised tiers map to zero, which becomes null.
        var tierMultiplier = tier switch
        {
            "fast" or "priority" => rate.Fast,
            "batch" => .5m,
            "flex" when !gpt62 => .5m,
            "ultrafast" when gpt62 =>
                (observedAt ?? DateTimeOffset.UtcNow) < new DateTimeOffset(
                    2027, 3, 1, 8, 0, 0, TimeSpan.Zero)
                    ? 3m
                    : 6m,
            "ultrafast" when model is "gpt-6.1-sol" or "gpt-6-astra" => 6m,
            "" or "default" or "standard" => 1m,
            _ => 0m
        };
        if (tierMultiplier == 0) return null;
        // With rate (2, .1, 2.5, 10) on the standard tier, 1,000,000 input of which 200,000
        // cached, plus 100,000 output, gives (800000*2 + 200000*.1 + 100000*10) / 1e6 = 2.62.
        return ((input - cached - write) * rate.Input * context
                + cached * rate.Cached * context
                + write * rate.Write * context
                + output * rate.Output * outputMultiplier) * tierMultiplier / 1_000_000m;
    }
}
