using System.Text.RegularExpressions;

namespace Bridge.Core;

/// <summary>How the server is told which client is making a request.</summary>
public static partial class BridgeAgent
{
    /// <summary>The identity for a client at <paramref name="version"/> — the part before any <c>+</c>, when it is 1–40 letters, digits, dots, underscores or hyphens, and <c>unknown</c> otherwise.</summary>
    public static string UserAgent(string version)
    {
        // A null version reads as empty, which fails the pattern and gives unknown; for 1.4.2+abc
        // the part sent is 1.4.2.
        var build = (version ?? "").Split('+')[0];
        return $"Playlist Tools Bridge/{(Build().IsMatch(build) ? build : "unknown")} (Windows)";
    }

    /// <summary>
    /// Anchored at both ends so a version carrying spaces, slashes or parentheses cannot change the
    /// shape of the header.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_.-]{1,40}$")]
    private static partial Regex Build();
}
