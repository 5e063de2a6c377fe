using System.Text.Json.Serialization;

namespace Talritor.Bridge;

/// <summary>
/// One quota window, with how much of it is used and when it resets.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageWindow(
    string LimitId,
    string Label,
    string Kind,
    double UsedPercent,
    long? WindowMinutes,
    long? ResetsAt);

/// <summary>
/// Lifetime usage totals and streaks.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageSummary(
    long? LifetimeTokens,
    long? PeakDailyTokens,
    long? LongestRunningTurnSec,
    long? CurrentStreakDays,
    long? LongestStreakDays);

/// <summary>
/// One day's token count; Date is kept as the string it arrives as. Unknown JSON members fail
/// deserialization rather than being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageDay(string Date, long Tokens);

/// <summary>
/// Balance is a string, not a number, so it passes through without numeric parsing. HasCredits and
/// Unlimited are separate flags, each read on its own.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageCredits(bool HasCredits, bool Unlimited, string Balance);

/// <summary>
/// The full usage report. Quota and activity are sourced independently, so
/// either can succeed while the other fails; the matching *Error field carries the
/// failure for whichever side is empty.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageReport(
    string AccountKey,
    string Email,
    string Plan,
    long CollectedAt,
    long? QuotaAt,
    long? ActivityAt,
    UsageWindow[] Windows,
    UsageSummary Summary,
    UsageDay[] Daily,
    UsageCredits Credits,
    long? ResetCredits,
    string QuotaError,
    string ActivityError,
    LocalUsageActivity? LocalActivity = null);
