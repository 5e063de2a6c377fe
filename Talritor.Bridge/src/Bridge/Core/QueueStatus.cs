namespace Bridge.Core
{
    /// <summary>
    /// Where a queued song stands: still to go out (queued), taken by the server (sent), left
    /// out of the setlist by the dj (hidden), refused by the server (refused), or not taken.
    /// </summary>
    public enum QueueStatus
    {
        /// <summary>
        /// Badge lists each of these but NotTaken explicitly. A value added here without its own
        /// arm is shown as "Not taken".
        /// </summary>
        Queued,
        Sent,
        Hidden,
        Refused,
        NotTaken,
    }
}
