using System.Threading;
using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>
    /// How the source reader asks VirtualDJ's Network Control a question: a script out, what
    /// it answers back, or throws when there's no connection or no answer in time.
    /// </summary>
    public interface IVdjQuerying
    {
        /// <summary>Sends <paramref name="script"/> and returns VirtualDJ's answer.</summary>
        Task<string> QueryAsync(string script, CancellationToken cancel = default);
    }
}
