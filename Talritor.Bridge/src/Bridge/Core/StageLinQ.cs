using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;


namespace Bridge.Core;


/// <summary>The StageLinQ wire protocol, as pure functions over byte arrays.</summary>
public static class StageLinQ
{
    /// <summary>The port discovery messages are sent to and received on.</summary>
    public const ushort DiscoveryPort = 51337;


    /// <summary>The known hardware by software identifier: its name, whether the bridge connects to it, and how many decks it drives.</summary>
    internal static readonly Dictionary<string, Model> Models = new()
    {
        ["JP07"] = new("SC5000", true, 2),
        ["JP08"] = new("SC5000M", true, 2),
        ["JP13"] = new("SC6000", true, 2),
        ["JP14"] = new("SC6000M", true, 2),
        ["JC11"] = new("PRIME 4", true, 4),
        ["JC16"] = new("PRIME 2", true, 2),
        ["JP11"] = new("PRIME GO", true, 2),
        ["JP20"] = new("SC LIVE 2", true, 2),
        ["JP21"] = new("SC LIVE 4", true, 4),
        ["NH08"] = new("MIXSTREAM PRO", true, 2),
        ["NH09"] = new("MIXSTREAM PRO+", true, 2),
        ["NH10"] = new("MIXSTREAM PRO GO", true, 2),
        ["JM08"] = new("DN-X1800 Prime", false, 0),
        ["JM10"] = new("DN-X1850 Prime", false, 0),
        ["JC20"] = new("LC6000", false, 0),
    };

    /// <summary>The tag opening every discovery message.</summary>
    private static readonly byte[] Discovery = "airD"u8.ToArray();

    /// <summary>The tag opening every state map message.</summary>
    private static readonly byte[] Smaa = "smaa"u8.ToArray();

    /// <summary>The state paths the bridge subscribes to: per deck its play state, track and volumes, then the crossfader, the player preference and the deck count.</summary>
    public static readonly IReadOnlyList<string> Paths =
        Enumerable.Range(1, 4)
            .SelectMany(deck => new[] { "Play", "PlayState", "Track/ArtistName", "Track/SongName", "Track/BPM",
                                        "Track/SongLoaded", "ExternalMixerVolume" }
                                   .Select(p => $"/Engine/Deck{deck}/{p}")
                                   .Append($"/Mixer/CH{deck}faderPosition"))
            .Concat(new[] { "/Mixer/CrossfaderPosition", "/Client/Preferences/Player", "/Engine/DeckCount" })
            .ToArray();


    /// <summary>The subscribed paths, for lookup.</summary>
    internal static readonly HashSet<string> Followed = new(Paths);


    /// <summary>Limits on a message's length, a service name's length and the number of devices.</summary>
    public const int MessageMax = 16384;
    /// <summary>See <see cref="MessageMax"/>.</summary>
    public const int ServiceNameMax = 128;
    /// <summary>See <see cref="MessageMax"/>.</summary>
    public const int DevicesMax = 8;


    /// <summary>The lowest bytes of a number, big-endian.</summary>
    private static byte[] UInt(ulong value, int n)
    {
        // The high bytes beyond n are dropped, so UInt(0x1C8A9, 2) yields 0xC8 0xA9. For n of zero
        // the result is empty.
        return Enumerable.Range(0, n).Reverse().Select(i => (byte)(value >> (8 * i))).ToArray();
    }


    /// <summary>Length-prefixed UTF-16 big-endian text.</summary>
    private static byte[] Text(string value)
    {
        var encoded = Encoding.BigEndianUnicode.GetBytes(value);
        // The prefix counts bytes rather than characters, so "ab" becomes 00 00 00 04 00 61 00 62.
        return [.. UInt((ulong)encoded.Length, 4), .. encoded];
    }


    /// <summary>A device's announcement; null for everything that is not one.</summary>
    public static DeviceInfo? Device(byte[] data, string address)
    {
        var reader = new Reader(data);
        if (!reader.Bytes(4, out var marker) || !marker.SequenceEqual(Discovery)) return null;
        // The token is kept whole as the device's identity; it is copied out in the return below
        // because the span views the caller's buffer.
        if (!reader.Bytes(16, out var token)) return null;
        if (!reader.Text(out var name)) return null;

        // The constant second name is the presence token.
        if (!reader.Text(out var presence) || !reader.Text(out var software) || !reader.Text(out var version))
            return null;
        // A port of zero means the device serves nothing, and Connect then refuses it.
        if (!reader.UInt(2, out var port)) return null;
        // A well-formed message whose second name is not the presence token is still dropped, so
        // only announcing devices come back.
        return presence == Present ? new DeviceInfo(token.ToArray(), name, software, version, (ushort)port, address) : null;
    }


    /// <summary>An announcement of the driving application.</summary>
    public static byte[] Announcement(byte[] token, string name, string version)
    {
        List<byte> bytes = [];
        bytes.AddRange(Discovery);
        bytes.AddRange(token);
        // The driving application uses its own name in both the name and software slots.
        bytes.AddRange(Text(name));
        bytes.AddRange(Text(Present));
        bytes.AddRange(Text(name));
        bytes.AddRange(Text(version));
        // Port zero announces that this side serves no services here.
        bytes.AddRange(UInt(0, 2));
        return [.. bytes];
    }


    /// <summary>A fresh random token of sixteen bytes, the top bit of the first clear.</summary>
    public static byte[] NewToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the first byte at 0x7F or below.
        bytes[0] &= 0x7F;
        return bytes;
    }


    /// <summary>The broadcast address of a subnet, the mask's complement set on the address's bits; null for garbage, a loopback address or a host mask.</summary>
    public static string? Broadcast(string address, string mask)
    {
        var a = Octets(address);
        var m = Octets(mask);
        // An all-255 mask covers a single host and so has no broadcast; 127.x addresses are
        // loopback.
        if (a == null || m == null || a[0] == 127 || m.All(b => b == 255)) return null;
        return string.Join('.', a.Zip(m, (x, y) => (byte)(x | ~y)));
    }


    /// <summary>A request for a device's services: the number two and the token.</summary>
    public static byte[] ServicesRequest(byte[] token) => [.. UInt(2, 4), .. token];


    /// <summary>A reference message: the number one, both tokens and eight zero bytes.</summary>
    public static byte[] Reference(byte[] token, byte[] device)
    {
        return [.. UInt(1, 4), .. token, .. device, .. UInt(0, 8)];
    }


    /// <summary>An announcement of a StateMap service listening on a port.</summary>
    public static byte[] StateMapAnnouncement(byte[] token, ushort port)
    {
        // The leading zero marks a service announcement, just as one marks a reference and two
        // marks a services request.
        return [.. UInt(0, 4), .. token, .. Text("StateMap"), .. UInt(port, 2)];
    }


    /// <summary>A device's answer: the service it serves and the port, or <c>null</c> for garbage.</summary>
    public static (string Name, ushort Port)? Service(byte[] data)
    {
        var reader = new Reader(data);
        // The leading sixteen bytes are skipped unread; only the service name and its port are
        // taken.
        return reader.Bytes(16, out _) && reader.Text(out var name) && reader.UInt(2, out var port)
            ? (name, (ushort)port) : null;
    }


    /// <summary>A subscription to a path, prefixed with its length.</summary>
    public static byte[] Subscription(string path)
    {
        List<byte> bytes =
        [
            ..Smaa,
            0, 0,
            7, 210,
            .. Text(path),
            .. UInt(0, 4),
        ];
        // The whole framed message, starting at the tag, is counted in the length prefix; the
        // prefix itself is not counted.
        return [.. UInt((ulong)bytes.Count, 4), .. bytes];
    }


    /// <summary>The path the payload names and the value it sets out, or <c>null</c> for garbage.</summary>
    public static (string Path, StateValue Value)? Value(byte[] payload)
    {
        var reader = new Reader(payload);
        // The tag must be followed by four zero bytes; any other value in that field makes the
        // message garbage.
        if (!reader.Bytes(4, out var tag) || !tag.SequenceEqual(Smaa) || !reader.Bytes(4, out var zeroes)
            || !zeroes.SequenceEqual(new byte[] { 0, 0, 0, 0 }))
        {
            return null;
        }
        if (!reader.Text(out var path) || !reader.Text(out var json)) return null;
        try
        {
            // JSON that is valid but not an object, such as an array or a bare number, also gives
            // null.
            return JsonNode.Parse(json) is JsonObject jsonObject ? (path, StateValue.From(jsonObject)) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }


    /// <summary>A state value: its text, flag or number reading.</summary>
    public sealed record StateValue(string? Text = null, bool? Flag = null, double? Number = null)
    {
        /// <summary>The value out of a JSON object; the text reading, the boolean reading, then the number under one of four names.</summary>
        public static StateValue From(JsonObject json)
        {
            // Each reading is kept only when the JSON kind matches. A string under "state", for
            // example, leaves Flag null instead of throwing.
            var text = json["string"] is JsonValue { } value && value.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? value.GetValue<string>() : null;
            bool? flag = json["state"] is JsonValue { } state
                && state.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? state.GetValue<bool>() : null;
            // The keys are tried in order and the first numeric one wins. With
            // {"value":1,"data":2} the number is 2.
            var number = new[] { "data", "value", "number", "float" }.Select(k => json[k] is JsonValue { } n
                && n.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (double?)n.GetValue<double>() : null)
                .FirstOrDefault(n => n.HasValue);
            return new(text, flag, number);
        }
    }


    /// <summary>A forward-only reader over a message's bytes.</summary>
    private ref struct Reader(byte[] data)
    {
        private int at;


        /// <summary>Bytes verbatim.</summary>
        public bool Bytes(int n, out ReadOnlySpan<byte> value)
        {
            value = default;
            // The bounds check keeps every read inside the message; a short or truncated message
            // makes the caller return null instead of throwing.
            if (n < 0 || n > data.Length - at) return false;
            value = data.AsSpan(at, n);
            at += n;
            return true;
        }


        /// <summary>A big-endian number of fixed length.</summary>
        public bool UInt(int n, out ulong value)
        {
            value = 0;
            if (!Bytes(n, out var raw)) return false;
            // Big-endian assembly: the bytes 0x12 0x34 give 0x1234. A length of eight bytes or
            // fewer fits in the ulong.
            foreach (var b in raw) value = (value << 8) | b;
            return true;
        }


        /// <summary>Length-prefixed UTF-16 big-endian text.</summary>
        public bool Text(out string value)
        {
            value = "";
            // Lengths above int.MaxValue are refused before the cast, so a huge prefix cannot turn
            // negative and slip past the bounds check in Bytes.
            return UInt(4, out var length) && length <= int.MaxValue
                && Bytes((int)length, out var raw)
                && PassText(raw, out value);


            static bool PassText(ReadOnlySpan<byte> raw, out string value)
            {
                // An odd byte count still decodes, and a trailing lone byte becomes a replacement
                // character.
                value = Encoding.BigEndianUnicode.GetString(raw);
                return true;
            }
        }
    }


    /// <summary>The four octets of a dotted IPv4 address; null for anything else.</summary>
    internal static byte[]? Octets(string text)
    {
        var p = text.Split('.');
        return p.Length != 4 || !p.All(part => byte.TryParse(part, out _)) ? null : [.. p.Select(byte.Parse)];
    }

    /// <summary>The text every discovery message carries as its second name.</summary>
    private const string Present = "DISCOVERER_HOWDY_";


    /// <summary>A hardware model: its name, whether the bridge connects to it, and how many decks it drives.</summary>
    public sealed record Model(string Name, bool Connect, int Decks);


    /// <summary>A device's announcement: its token, its own name and software and version, the port its services are served on, and the address its announcement arrived from.</summary>
    public sealed record DeviceInfo(byte[] Token, string Name, string Software, string Version, ushort Port, string Address)
    {
        /// <summary>The model the software identifier names among the known, or null.</summary>
        public Model? Model => Models.GetValueOrDefault(Software);


        /// <summary>The decks the model drives (otherwise none).</summary>
        public int Decks => Model?.Decks ?? 0;


        /// <summary>Whether the bridge connects to it: only with a served port, then by the known model's flag, or for anything else unless it is the offline analyser or lighting or video software.</summary>
        public bool Connect =>
            Port != 0 && (Model?.Connect ?? Software != "OfflineAnalyzer"
                && !new[] { "SoundSwitch", "Resolume", "SSS" }.Any(p => Software.StartsWith(p, StringComparison.Ordinal)));
    }
}
