namespace Bridge.Core
{
    /// <summary>
    /// How the bridge makes a web request. Exists so a test can stand in for the requests
    /// the sources make.
    /// </summary>
    public interface IHttpTransport
    {
        /// <summary>Sends <paramref name="call"/> and returns what it says back.</summary>
        System.Threading.Tasks.Task<HttpAnswer> SendAsync(HttpCall call, System.Threading.CancellationToken cancel = default);
    }
}
