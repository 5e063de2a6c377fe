namespace Bridge.Core;

/// <summary>Whether the player is set up enough to carry on rather than asking for more, and
/// what's kept from the last choice.</summary>
public static class SettingsRules
{
    /// <summary>The most decks that can be chosen.</summary>
    private const int MostDecks = 4;

    /// <summary>The deck counts offered to choose from.</summary>
    public static IReadOnlyList<int> DeckChoices { get; } = [.. Enumerable.Range(1, MostDecks)];

    /// <summary>How many songs follow what's playing, fewest first: the steps the choice
    /// offers, and the least that can be kept once one is already saved.</summary>
    private const int ShortestCount = 10;

    /// <summary>
    /// This is the upper bound a saved amount may have. Anything above it, such as 121, goes back
    /// to the default in CountAfter.
    /// </summary>
    private const int LongestCount = 120;

    /// <summary>
    /// The steps stay ascending, because CountChoices only sorts when it adds a saved amount. The
    /// first and last steps are also the bounds CountAfter accepts.
    /// </summary>
    private static readonly int[] CountSteps = [ShortestCount, 15, 20, 25, 30, 45, 60, 90, LongestCount];

    /// <summary>Whether setup can carry on at once: a known server, this player's own key, and
    /// for VirtualDJ the password it answers to — a port wrong gives no connection the password
    /// would ever be asked across, so the window stays to put it right.</summary>
    public static bool IsComplete(string server, string key, Source source, string vdjPassword, int vdjPort)
        => Pairing.IsSafe(server)
           && key.Length > 0
           && (source != Source.VirtualDJ || (vdjPassword.Length > 0 && vdjPort is >= 1 and <= 65535));

    /// <summary>Whether advanced is showing: what was last chosen, and at first whether the
    /// server is set to another than the official one.</summary>
    public static bool Advanced(bool? saved, string serverUrl)
        => saved ?? serverUrl != BridgeSettings.DefaultServer;

    /// <summary>Whether the page being talked to is still the same one — the same scheme, host
    /// and port. A link the player typed is compared as typed, so a wrong one is still
    /// recognised as changed.</summary>
    public static bool SameServer(string before, string after)
    {
        // A link that isn't absolute, or that carries a user name or password, falls back to exact
        // text comparison, so any edit to it counts as a change of server.
        if (!Uri.TryCreate(before, UriKind.Absolute, out var old)
            || !Uri.TryCreate(after, UriKind.Absolute, out var now)
            || old.UserInfo.Length > 0 || now.UserInfo.Length > 0)
            return before == after;
        return string.Equals(old.Scheme, now.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(old.Host, now.Host, StringComparison.OrdinalIgnoreCase)
               && old.Port == now.Port;
    }

    /// <summary>What's kept once the player leaves the community's server: their key belongs to
    /// it and is no use against another, so it's forgotten along with its name — the next
    /// pairing starts from nothing rather than offering a key that would be refused.</summary>
    public static BridgeSettings Changed(BridgeSettings before, BridgeSettings after)
        => !SameServer(before.Server, after.Server) && after.Key == before.Key
            ? after with { Key = "", PairedAs = "" }
            : after;

    /// <summary>How many decks were asked for, when what's saved isn't one this build has.</summary>
    public static int Decks(int? saved)
        => saved is >= 1 and <= MostDecks ? saved.Value : new BridgeSettings().Decks;

    /// <summary>How many songs stay after what's playing, back at the official amount when what
    /// was saved isn't one this window offers.</summary>
    public static int CountAfter(int? saved)
        => saved is >= ShortestCount and <= LongestCount ? saved.Value : new BridgeSettings().CountAfter;

    /// <summary>The amounts to offer: this build's, plus the one saved where it has none.</summary>
    public static IReadOnlyList<int> CountChoices(int saved) =>
        CountSteps.Contains(saved) ? CountSteps : CountSteps.Append(CountAfter(saved)).Distinct().Order().ToArray();
}
