/*
 * Holds one counted play; FilePath carries the file key from FileKey.Of rather than the raw path.
 */
namespace Bridge.Core;

public sealed record PlayEvent(
    string Id,
    DateTimeOffset PlayedAt,
    string Title,
    string Artist,
    double? Bpm = null,
    string? Key = null,
    string? FilePath = null,
    int? DurationMs = null);
