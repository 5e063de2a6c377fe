/*
 * Holds decks plus a master deck number; OneDeck builds deck 1 as the master, with its flag set
 * only when a song is given.
 */
namespace Bridge.Core;

public sealed record VdjSnapshot(IReadOnlyList<DeckSnapshot> Decks, int? MasterDeck)
{
    public string? Program { get; init; }

    public static VdjSnapshot OneDeck(Song? song = null, bool audible = false, string? program = null) =>
        new([new DeckSnapshot(1, song is not null, audible, song)], 1) { Program = program };
}
