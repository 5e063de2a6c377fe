namespace Bridge.Core;

/// <summary>
/// One deck as the bridge sees it now: whether it has a song, and the
/// song's details when it does.
/// </summary>
public sealed record DeckSnapshot(int Deck, bool Loaded, bool Audible, Song? Song);
