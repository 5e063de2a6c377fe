using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>What a running bridge asks the Playlist Tools website about the dj's gig, on top of
    /// sending its plays (<see cref="IBridgeServer"/>).
    /// </summary>
    public interface IGigServer : IBridgeServer
    {
        /// <summary>The dj's live gig, or null when there isn't one.
        ///
        /// <paramref name="state"/> and <paramref name="program"/> are what the bridge is reading
        /// right now, so the server can show it to the dj.</summary>
        Task<Gig?> CurrentGigAsync(SourceState state = SourceState.Starting, string? program = null);

        /// <summary>Ends the gig (what the Gigs page's End gig does).</summary>
        Task EndGigAsync(int gigId);
    }
}
