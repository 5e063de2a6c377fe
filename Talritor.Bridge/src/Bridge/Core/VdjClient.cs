namespace Bridge.Core;

/// <summary>
/// Why a VirtualDJ query produced nothing: it didn't answer, or it refused the key.
/// </summary>
public enum SourceError
{
	NotAnswering,
	NotAllowed,
}

public sealed class SourceException(SourceError error) : Exception
{
	public SourceError Error { get; } = error;
}

/// <summary>
/// The server at <c>http://127.0.0.1:{port}</c>, GET only. VirtualDJ's
/// settings page reads the port and the api key, which the user copies over.
/// </summary>
public sealed class VdjClient(int port, string password, IHttpTransport transport) : IVdjQuerying
{
	// A live server answered in milliseconds; nothing on this port means nothing would
	// ever answer. A user hitting Enter while VirtualDJ was closed waited two minutes.
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

	/// <exception cref="SourceException">The server didn't answer, or its key is wrong.</exception>
	public async Task<string> QueryAsync(string script, CancellationToken cancel = default)
	{
		// EscapeDataString, not Escape: Escape leaves "+" alone, and in a query string "+" is a
		// space, so a "+" inside a getter's arguments ran as a space every time.
		var request = new Uri($"http://127.0.0.1:{port}/query?script={Uri.EscapeDataString(script)}");
		HttpAnswer answer;
		try
		{
			// The two-second limit travels with the call, so a closed VirtualDJ is reported within
			// seconds. The key goes as a bearer token on every query.
			answer = await transport.SendAsync(
				new HttpCall("GET", request, new Dictionary<string, string> { ["Authorization"] = "Bearer " + password }, Timeout: Timeout),
				cancel);
		}
		catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
		{
			// Any failure to get an answer becomes NotAnswering, including a timeout that surfaces
			// as a cancellation the caller didn't ask for. Only the caller's own cancellation
			// passes through unwrapped.
			throw new SourceException(SourceError.NotAnswering);
		}
		// A 401 is the only status read as a refused key. Every other non-200 counts as not
		// answering, so a retry can still help there.
		if (answer.Status == 401) throw new SourceException(SourceError.NotAllowed);
		if (answer.Status != 200) throw new SourceException(SourceError.NotAnswering);
		// The body is decoded as UTF-8 whatever the response says.
		return System.Text.Encoding.UTF8.GetString(answer.Body);
	}
}
