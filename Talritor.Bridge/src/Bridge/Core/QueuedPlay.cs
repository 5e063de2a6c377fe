/*
 * Pairs a play with its queue status and optional refusal text; Flushed's setters are internal, so
 * only this assembly fills it.
 */
namespace Bridge.Core;

public sealed record QueuedPlay(PlayEvent Event, QueueStatus Status, string? Refusal = null);

public sealed class Flushed
{
    public bool Talked { get; internal set; }
    public bool? Paused { get; internal set; }
    public string? Refused { get; internal set; }
    public int? RefusedGig { get; internal set; }
}
