namespace Bridge.Core
{
    /// <summary>What the bridge window shows about its side of the connection: cases, not
    /// wording.</summary>
    public enum ServerStateKind
    {
        /// <summary>
        /// The first value, so a default ServerStateKind shows as Starting.
        /// </summary>
        Starting, // no read done yet
        Connected,
        /// <summary>
        /// A reply that can't be read counts as Offline, not Refused.
        /// </summary>
        Offline, // couldn't be reached (network, server down, too many users, a reply that doesn't read right)
        BadKey, // revoked or never right: pair again
        NoGig, // nothing live yet
        GigEnded, // the dj ended the gig from their own page
        Refused, // the server refused the bridge
    }
}
