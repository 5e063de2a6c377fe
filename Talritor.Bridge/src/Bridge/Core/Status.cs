namespace Bridge.Core;

/// <summary>What to show for one deck: nothing else is, the player is not asked for any remote data.</summary>
public sealed record DeckRow(int Deck, string Title, string Artist, double? Bpm, string Key, bool OnAir)
{
	/// <summary>
	/// The line under the title, artist · BPM · Key. A missing one leaves its separator
	/// out rather than a hole.
	/// </summary>
	public string Details =>
		string.Join(" · ", new[] { Artist, Bpm is > 0 and <= 400 ? $"{Math.Round(Bpm.Value, MidpointRounding.AwayFromZero):0} BPM" : null, Key }.OfType<string>());
}

/// <summary>
/// Everything one screen is drawn from: the player reads this and nothing else. One value is
/// what the two could otherwise disagree about; Gig is the live one or none, never an old one,
/// and whether dancers see the line, Sharing, is what the instance was started with; and
/// what can be done about a state is written in Server and GigLine, not re-read from a message.
/// </summary>
public sealed record BridgeStatus
{
	public BridgeStatus() { }

	/// <summary>
	/// Compared in SameAs along with every other property, so a change here alone redraws the
	/// screen.
	/// </summary>
	public SourceState Source { get; set; }
	public string? Program { get; set; }
	/// <summary>
	/// A fresh status reads "Connecting…" until the first attempt comes back.
	/// </summary>
	public ServerState Server { get; set; } = ServerState.Starting;
	/// <summary>
	/// With no gig, GigTitle is "No live gig" and IsLive is false. Gig.Sharing has to be exactly
	/// true for green: false or a missing gig both turn it off.
	/// </summary>
	public Gig? Gig { get; set; }
	/// <summary>From the source. Empty when there's nothing to show, not an error.</summary>
	public IReadOnlyList<DeckRow> Decks { get; set; } = [];
	/// <summary>The server's, latest first.</summary>
	public IReadOnlyList<QueuedPlay> Recent { get; set; } = [];
	/// <summary>Whether the live line is going out. A fresh status shares.</summary>
	public bool Sharing { get; set; } = true;
	/// <summary>
	/// Comes before both sharing switches in GigLine: while paused, only the pause line shows,
	/// whatever Sharing or Gig.Sharing say, and IsLive stays false.
	/// </summary>
	public bool Paused { get; set; }

	/// <summary>Whether this is the same picture word for word: the screen is only redone when it isn't.</summary>
	public bool SameAs(BridgeStatus other) => other is not null
		&& Source == other.Source && Program == other.Program && Server == other.Server
		&& Gig == other.Gig && Sharing == other.Sharing && Paused == other.Paused
		&& Decks.SequenceEqual(other.Decks) && Recent.SequenceEqual(other.Recent);

	// What the screen says and how the watch is coloured; read nowhere else, so the
	// window and the desktop server never follow different rules for it.
	/// <summary>
	/// The gig is live, this bridge is sharing it, and the server takes its songs right now: the one
	/// thing the watch's green means. Sharing is its own switch, so a live gig can carry more than
	/// one bridge deliberately, with dancers seeing only the others.
	/// </summary>
	public bool IsLive => Gig?.Sharing == true && Sharing && !Paused && Server == ServerState.Connected;

	/// <summary>The gig's name and venue, joined; "No live gig" while nothing is going out.</summary>
	public string GigTitle => Gig is { } g
		? string.Join(" · ", new[] { g.Name, g.Venue }.Where(s => !string.IsNullOrEmpty(s)))
		: "No live gig";

	/// <summary>The one line under the gig's title: how things stand and what to do about it.</summary>
	public string GigLine => Server.Kind switch
	{
		ServerStateKind.BadKey => "The bridge’s key doesn’t work. Pair it again: ⋯ › Pair with a Code…",
		ServerStateKind.Offline => "Offline: songs wait here and go when the connection is back.",
		ServerStateKind.NoGig =>
			"Start one in Playlist Tools: Gigs › Go live.",
		ServerStateKind.GigEnded
			=> "The gig has ended; songs aren’t kept. Start a new one in Playlist Tools: Gigs › Go live.",
		ServerStateKind.Refused => Server.Message ?? "",
		ServerStateKind.Starting => "Connecting…",
		_ => Paused ? "Paused in Playlist Tools: the server doesn’t take this bridge’s songs. Resume it in Gigs › Bridges."
			: Gig?.Sharing == false ? "Live · sharing paused in Playlist Tools: dancers don’t see the gig. Continue sharing in Gigs › ⋯."
			: Sharing ? "Live · sharing with dancers" : "Live · paused: songs are hidden from dancers",
	};
}
