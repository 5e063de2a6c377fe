namespace Bridge.Core;

/// <summary>
/// The source's name and what it is right now, shown in the window. The source-specific
/// strings live in one place so a new source is entered, not spread.
/// </summary>
public static class Sources
{
    /// <summary>The wire name the server expects on a received source, kept here rather than
    /// remembered by three callers.</summary>
    public static string Wire(this Source source) => source switch
    {
        Source.VirtualDJ => "virtualdj",
        Source.Spotify => "spotify",
        Source.Djay => "djay",
        Source.WhatsNowPlaying => "whatsnowplaying",
        Source.Denon => "denon",
        _ => "mixxx"
    };

    /// <summary>The source named by a wire name, or nothing for one this build doesn't have,
    /// so the wire names it takes come from here and nowhere else.</summary>
    public static Source? FromWire(string wire) =>
        Enum.GetValues<Source>().Cast<Source?>().FirstOrDefault(s => Wire(s!.Value) == wire);

    /// <summary>The source's name in a sentence, so everywhere it's shown reads the same
    /// way.</summary>
    public static string Name(this Source source) => source switch
    {
        Source.VirtualDJ => "VirtualDJ",
        Source.Spotify => "Spotify",
        Source.Djay => "djay",
        Source.WhatsNowPlaying => "What’s Now Playing",
        Source.Denon => "Denon DJ",
        _ => "Mixxx"
    };

    /// <summary>The state line's sentence for a source's state: What's Now Playing names the
    /// program it reads when connected, and any other state not named below keeps the
    /// program's "… isn't open".</summary>
    public static string Status(this Source source, SourceState state, bool setUp, string? program = null) => (source, state) switch
    {
        (Source.WhatsNowPlaying, SourceState.Connected) when program is not null => $"{program}, through {source.Name()}",
        (_, SourceState.Connected) => source.Name(),
        (_, SourceState.Starting) => setUp ? "Connecting…" : "Not set up",
        (Source.Denon, _) => "No Denon player found (on the same network? Allowed through Windows Firewall?)",
        (Source.VirtualDJ, SourceState.NotAllowed) => "Wrong VirtualDJ password",
        (Source.VirtualDJ, _) => "VirtualDJ not answering",
        (_, SourceState.NotAllowed) => source.Unreadable(),
        _ => source.Name() + " isn’t open",
    };

    /// <summary>The same thing for the settings window's list, one line short either way.</summary>
    public static string ShortStatus(this Source source, SourceState state, bool setUp) =>
        state switch
        {
            SourceState.Connected => source == Source.VirtualDJ ? "Connected" : "Reading",
            SourceState.Starting => setUp ? "Connecting…" : "Not set up",
            _ when source == Source.VirtualDJ && state == SourceState.NotAllowed => "Wrong password",
            _ when source == Source.VirtualDJ => "Not answering",
            _ when source == Source.Denon => "No Denon player found",
            _ when state == SourceState.NotAllowed => source.Unreadable(),
            _ => source.Name() + " isn’t open",
        };

    /// <summary>What <see cref="Status"/> says for a source with no permission to do its job;
    /// VirtualDJ and Denon have their own wording, so their arms never reach here.</summary>
    private static string Unreadable(this Source source) =>
        source is Source.Spotify or Source.Djay
            ? "Not allowed to read " + source.Name() + "’s library"
            : "Not allowed to read " + source.Name();

    /// <summary>The status line, with " connected" after the sentence for a connected
    /// state.</summary>
    public static string StatusLine(this Source source, SourceState state, bool setUp, string? program = null) =>
        state == SourceState.Connected
            ? source.Status(state, setUp, program) + " connected"
            : source.Status(state, setUp, program);

    /// <summary>The blank timeline's sentence until something plays, by whether the source is
    /// answering; the Denon sentence names the network the players are found on.</summary>
    public static string NoDecks(this Source source, bool answering) => source switch
    {
        Source.VirtualDJ when !answering => "VirtualDJ’s decks show here once it answers.",
        Source.VirtualDJ => "No songs loaded.",
        Source.Denon when answering => "No songs loaded on the players.",
        Source.Denon => "The players’ decks show here once the bridge finds them on the network.",
        _ when answering => "Nothing playing in " + source.Name() + ".",
        Source.WhatsNowPlaying => "The song playing shows here once What’s Now Playing is open, with its web server on.",
        _ => "The song playing in " + source.Name() + " shows here once it’s open.",
    };

    /// <summary>The timeline's heading: "Decks" for a player, and "Playing in " plus the
    /// source's name for a program. Built on <see cref="HasDecks"/>, not repeating it.</summary>
    public static string DecksHeading(this Source source) =>
        source.HasDecks() ? "Decks" : "Playing in " + source.Name();

    /// <summary>Whether the decks are numbered on the timeline: where 'HasDecks' answers the
    /// same, not repeating it.</summary>
    public static bool NumbersDecks(this Source source) => source.HasDecks();

    /// <summary>Whether the source is a player with decks of its own.</summary>
    private static bool HasDecks(this Source source) => source is Source.VirtualDJ or Source.Denon;

    /// <summary>What a song is last shown as once it's no longer on air.</summary>
    public static string OffAir(this Source source) => source switch
    {
        Source.Spotify => "Paused",
        Source.VirtualDJ or Source.Denon => "Cued, private",
        _ => "Ended",
    };

    /// <summary>The settings window's sentence about when a song gets shared: a player's decks
    /// share what's on air and never what's pre-listened to, a program shares what's
    /// playing.</summary>
    public static string ShareNote(this Source source, int seconds) => source.HasDecks()
        ? $"A song is shared after {seconds} seconds on air. Pre-listening is never shared."
        : $"A song is shared after {seconds} seconds of playing.";

    /// <summary>The settings window's status line colour for a status: amber says something
    /// needs a fix or a wait, green says it's gathering.</summary>
    public static Tone Tone(this SourceState state) => state switch
    {
        SourceState.Starting => Bridge.Core.Tone.Waiting,
        SourceState.Connected => Bridge.Core.Tone.Ok,
        _ => Bridge.Core.Tone.Warning,
    };
}
