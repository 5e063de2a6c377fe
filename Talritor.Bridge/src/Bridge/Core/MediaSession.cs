/*
 * Carries one media session's app name, title, artist, playing flag and length in seconds.
 */
namespace Bridge.Core;

public sealed record MediaSession(
    string App,
    string? Title,
    string? Artist,
    bool Playing,
    double? LengthSeconds);
