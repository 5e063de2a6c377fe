/*
 * Immutable records carry account usage through System.Text.Json: an account view wraps a
 * UsageReport snapshot, and local activity groups per-model daily token counts with optional
 * output rates.
 */
using System.Text.Json.Serialization;

namespace Talritor.Bridge;

public sealed record UsageAccountView(
    string Id,
    string? Email,
    string? Plan,
    string? DeviceName,
    long? ReceivedAt,
    UsageReport Snapshot);

/// <summary>
/// Deserialization throws on any JSON property not declared here, so input must match these fields
/// exactly.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageModelDay(
    string Date,
    string Model,
    long Requests,
    long InputTokens,
    long CachedInputTokens,
    long CacheWriteInputTokens,
    long OutputTokens,
    long ReasoningOutputTokens,
    decimal? EquivalentUsd,
    long UnpricedRequests);

/// <summary>
/// Unknown JSON properties are rejected here too; OutputRates defaults to null and is then left out
/// of written JSON.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LocalUsageActivity(
    string Scope,
    string FromDate,
    string ToDate,
    long CollectedAt,
    bool Partial,
    int ScannedFiles,
    int PendingFiles,
    string PricingDate,
    string PricingSource,
    UsageModelDay[] Days,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    UsageOutputRate[]? OutputRates = null);

public sealed record UsageOutputRate(string Model, long Turns, double TokensPerSecond);
