namespace Bridge.Core
{
    /// <summary>How a song's badge looks, as cases the window maps to its own colours:
    /// ok = green, warning = amber, waiting = steel blue.</summary>
    public enum Tone
    {
        /// <summary>
        /// Badge gives Ok only to Sent.
        /// </summary>
        Ok,
        /// <summary>
        /// Badge gives Hidden and Not taken this tone.
        /// </summary>
        Waiting,
        /// <summary>
        /// Badge gives Queued and Refused this tone; nothing maps to red.
        /// </summary>
        Warning,
    }
}
