using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>What a running bridge tells the Playlist Tools website about the songs of a gig.</summary>
    public interface IBridgeServer
    {
        /// <summary>Sends <paramref name="events"/> to the gig, with the ones the dj hid.</summary>
        Task<SentPlays> SendAsync(IReadOnlyList<PlayEvent> events, IReadOnlySet<string> hidden, int gigId);

        /// <summary>Hides a sent song from the gig's page, or shows it again.</summary>
        Task SetHiddenAsync(string eventId, int gigId, bool hidden);

        /// <summary>Takes a sent song off the gig.</summary>
        Task RemoveAsync(string eventId, int gigId);
    }
}
