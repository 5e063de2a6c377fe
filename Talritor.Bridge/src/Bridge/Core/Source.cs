namespace Bridge.Core
{
    /// <summary>
    /// Where the bridge reads what a player is playing, as the dj picks it under Settings
    /// › Source. The bridge can only read: Playlist Tools finds the song and its key.
    /// </summary>
    public enum Source
    {
        /// <summary>
        /// The first value: a default Source is VirtualDJ. It's also SourceNote's fallback, so a
        /// source added without its own note gets the VirtualDJ one. The display order lives in
        /// SourceChoices, not here.
        /// </summary>
        VirtualDJ,
        Spotify,
        Mixxx,
        Djay,
        WhatsNowPlaying,
        Denon,
    }
}
