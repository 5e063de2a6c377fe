namespace Bridge.Core;

/// <summary>
/// What the bridge knows about its server connection: a value all the way from the
/// connection to the glance, not a word that has to be parsed. It is about the server
/// connection only; No live gig is refused without one, so connected here does not mean
/// sharing is on (LiveGigStatus), and that the source has answered is SourceState's.
/// </summary>
public sealed record ServerState(ServerStateKind Kind, string? Message = null)
{
	/// <summary>Its paired key was refused (401): that has to be fixed, a retry won't help.</summary>
	public static ServerState Refused(string message) => new(ServerStateKind.Refused, message);

	/// <summary>Before the first attempt has come back.</summary>
	public static readonly ServerState Starting = new(ServerStateKind.Starting);

	/// <summary>
	/// A record compares by value, so IsLive's Server == Connected matches this instance or any
	/// other Connected with no Message; a Connected carrying a message would never count as live.
	/// GigLine reaches its Live and Paused lines only through this kind, as its default branch.
	/// </summary>
	public static readonly ServerState Connected = new(ServerStateKind.Connected);

	/// <summary>No connection for now: songs wait here and go when it is back.</summary>
	public static readonly ServerState Offline = new(ServerStateKind.Offline);

	/// <summary>Connected, but the server does not know this bridge any more: re-pair it.</summary>
	public static readonly ServerState BadKey = new(ServerStateKind.BadKey);

	/// <summary>Connected, but nothing is live: start the gig in Playlist Tools.</summary>
	public static readonly ServerState NoGig = new(ServerStateKind.NoGig);

	/// <summary>
	/// Connected, but the gig has ended: what was queued hasn't been taken and isn't kept,
	/// the starting copy reads this differently from No live gig.
	/// </summary>
	public static readonly ServerState GigEnded = new(ServerStateKind.GigEnded);
}
