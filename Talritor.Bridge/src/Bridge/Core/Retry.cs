namespace Bridge.Core;

/// <summary>
/// The growing pauses shared between the sync loop and the bridge's relaunch loop, so the two
/// can't drift apart where they're supposed to be the same pattern.
/// </summary>
public static class Retry
{
    /// <summary>
    /// How long to wait before attempt <paramref name="attempt"/>: doubling from the first, up
    /// to the longest, stopping well short of overflowing into a zero wait.
    /// </summary>
    public static TimeSpan Delay(int attempt, TimeSpan first, TimeSpan longest) =>
        attempt > 30
            ? longest
            : TimeSpan.FromTicks(Math.Min(longest.Ticks, first.Ticks * (1L << Math.Max(attempt - 1, 0))));
}
