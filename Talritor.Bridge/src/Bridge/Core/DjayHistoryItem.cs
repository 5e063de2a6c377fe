using System.Buffers.Binary;
using System.Text;

namespace Bridge.Core;

/// <summary>A row from djay's history, everything needed from it — title, artist, length and what the deck calls it.</summary>
/// <remarks>
/// The row is not read as a whole: each value is found by the key name written after it. Its bytes stand
/// right before the name, behind a mark that says how it is coded.
/// </remarks>
public sealed record DjayHistoryItem(string Id, string Title, string Artist, double? Duration, int? Deck, DateTimeOffset Started)
{
    private const int Start = 16;
    private static readonly byte[] Header = "TSAF"u8.ToArray();

    /// <summary>The moment djay's times are counted from.</summary>
    public static readonly DateTimeOffset Reference = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Reads a history row, or null if it has no title or start time or is not in the expected form.</summary>
    public static DjayHistoryItem? Decode(byte[] b)
    {
        // Rows too short to hold anything past the first 16 bytes, or without the header, are
        // rejected.
        if (b.Length <= Start || !b.AsSpan(0, Header.Length).SequenceEqual(Header)) return null;
        if (Of("title", ref b) is not string title) return null;
        // The start time must be an 8-byte value behind mark 48.
        if (Bytes("startTime", 48, 8, ref b) is not { } startBytes) return null;
        // A mark that stands for deck 1, or a mark followed by the deck number.
        int? deck = KeyAt("deckNumber", ref b) is { } deckAt
            ? b[deckAt - 1] == 45 ? 1 : (deckAt - 2 >= Start && b[deckAt - 2] == 15 ? (int?)b[deckAt - 1] : null)
            : null;
        // Duration may be written as a 4-byte single behind mark 19 or an 8-byte double behind
        // mark 20; the single is tried first.
        double? duration = Bytes("duration", 19, 4, ref b) is { } single ? (double?)BinaryPrimitives.ReadSingleLittleEndian(single)
            : Bytes("duration", 20, 8, ref b) is { } wide ? (double?)BinaryPrimitives.ReadDoubleLittleEndian(wide) : null;
        var start = BinaryPrimitives.ReadDoubleLittleEndian(startBytes);
        // A value written out of range is not passed off as a time.
        if (!(Math.Abs(start) < 1e10)) return null;
        return new DjayHistoryItem(Of("uuid", ref b) ?? "", title, Of("artist", ref b), SongLength.Of(duration), deck,
            Reference.AddSeconds(start));
    }

    /// <summary>Where a key's name is written — the value's own coding stands right before it.</summary>
    private static int? KeyAt(string key, ref byte[] b)
    {
        byte[] name = [8, .. Encoding.UTF8.GetBytes(key), 0];
        // Searched only past the first 16 bytes, so a key name is never matched inside the header.
        var at = b.AsSpan(Start).IndexOf(name);
        return at < 0 ? null : Start + at;
    }

    /// <summary>A value written as text (a length mark, the text, an ending zero).</summary>
    private static string? Of(string key, ref byte[] b)
    {
        if (KeyAt(key, ref b) is not { } at || at - 2 < Start || b[at - 1] != 0) return null;
        var from = at - 2;
        while (from >= Start && b[from] != 8) from--;
        if (from < Start) return null;
        var text = Encoding.UTF8.GetString(b, from + 1, at - 1 - (from + 1));
        return text.Length > 0 ? text : null;
    }

    /// <summary>The bytes of a value of the given size, where the mark before them is the given one.</summary>
    private static byte[]? Bytes(string key, byte tag, int size, ref byte[] b)
    {
        if (KeyAt(key, ref b) is not { } at || at - size - 1 < Start) return null;
        var mark = at - size - 1;
        while (mark > at - 2 * size - 1 && (mark > Start && b[mark] == 0)) mark--;
        return b[mark] == tag ? b[(at - size)..at] : null;
    }
}
