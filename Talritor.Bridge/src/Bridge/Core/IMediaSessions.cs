using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>
    /// The players the OS's media controls know about, as <see cref="MediaSession"/>s.
    /// </summary>
    public interface IMediaSessions
    {
        /// <summary>Every player the OS shows that <paramref name="wanted"/> picks. Throws if it can't be asked.</summary>
        Task<IReadOnlyList<MediaSession>> CurrentAsync(Func<string, bool> wanted);
    }
}
