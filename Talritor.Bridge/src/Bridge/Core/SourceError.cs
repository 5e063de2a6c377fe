namespace Bridge.Core
{
    /// <summary>
    /// What stands between the bridge and a readout from the VirtualDJ Network Control port:
    /// Windows' network permission not given, or VirtualDJ not answering.
    /// </summary>
    public enum SourceError
    {
        /// <summary>
        /// These two match SourceState's NotAllowed and NotAnswering cases.
        /// </summary>
        NotAllowed,   // Windows' permission to connect on this port hasn't been allowed
        /// <summary>
        /// Covers three causes the bridge can't tell apart from outside.
        /// </summary>
        NotAnswering, // VirtualDJ isn't running, Network Control isn't on, or no password is set
    }
}
