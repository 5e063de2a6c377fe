namespace Bridge.Core
{
    /// <summary>
    /// What went wrong on the Playlist Tools side. The send path tells these apart and decides
    /// its own reaction; this type says nothing about codes or wording.
    /// </summary>
    public enum ServerErrorKind
    {
        /// <summary>
        /// The first value, so a default ServerErrorKind reads as BadKey.
        /// </summary>
        BadKey,      // wrong or revoked key: the bridge stops sending until it's paired again
        GigGone,     // the gig the bridge was sending to no longer exists
        GigEnded,    // the dj ended the gig from their own page
        Refused,     // some other rejection
        /// <summary>
        /// Covers both network failures and the server turning requests away for load.
        /// </summary>
        Unavailable, // connection failed, too many users, or the server can't be asked right now
    }
}
