using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>How the bridge asks a running What's Now Playing what its decks are playing: the
    /// answer, which may be that it isn't right now (still starting, no tune loaded).</summary>
    public interface IWhatsNowPlayingFeed
    {
        /// <summary>The raw answer, or an empty body when there's nothing playing yet. Throws
        /// when the web server can't be reached at all.</summary>
        Task<byte[]> LastAsync();
    }
}
