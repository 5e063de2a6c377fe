using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bridge.Core
{
    /// <summary>
    /// How a StageLinQ session meets its devices on the network: finding them, then following
    /// what one of them says. Exists so a test can stand in for the players with a simulated
    /// device instead of a network.
    /// </summary>
    public interface IStageLinQNetwork
    {
        /// <summary>
        /// Sends <paramref name="announcement"/> until cancelled; each device that answers is
        /// reported to <paramref name="found"/>.
        /// </summary>
        Task DiscoverAsync(byte[] announcement, Action<StageLinQ.DeviceInfo> found, CancellationToken cancel);

        /// <summary>
        /// Follows <paramref name="device"/> with <paramref name="token"/>: each State value it
        /// reports goes to <paramref name="value"/> with its name, until cancelled.
        /// </summary>
        Task FollowAsync(StageLinQ.DeviceInfo device, byte[] token, Action<string, StageLinQ.StateValue?> value, CancellationToken cancel);
    }
}
