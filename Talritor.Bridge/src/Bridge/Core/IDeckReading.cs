using System.Threading;
using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>Reads what the VirtualDJ decks are playing.</summary>
    public interface IDeckReading
    {
        /// <summary>One snapshot of every deck. Throws if VirtualDJ can't be asked.</summary>
        Task<VdjSnapshot> ReadAsync(CancellationToken cancel = default);
    }
}
