namespace Bridge.Core
{
    /// <summary>
    /// What the window shows against a source (Settings › Source): cases, not wording.
    /// </summary>
    public enum SourceState
    {
        /// <summary>No read done yet.</summary>
        Starting,
        /// <summary>The source is being read.</summary>
        Connected,
        /// <summary>Something stands between the bridge and the source, such as a permission
        /// or a firewall.</summary>
        NotAllowed,
        /// <summary>The source isn't answering (not running or not set up).</summary>
        NotAnswering,
    }
}
