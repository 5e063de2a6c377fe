/*
 * Holds one Mixxx history entry: track details, file location and time added.
 */
namespace Bridge.Core;

public sealed record MixxxPlay(
    string? Title,
    string? Artist,
    double? Bpm,
    int? KeyId,
    double? Duration,
    string? Location,
    DateTimeOffset Added);
