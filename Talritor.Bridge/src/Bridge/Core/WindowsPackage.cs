using System.Globalization;
using System.Text.RegularExpressions;

namespace Bridge.Core;

/// <summary>
/// What the Windows package says about itself. Change one of these words and
/// an installed bridge stops answering, so the words stay while the code
/// underneath changes.
/// </summary>
public static partial class WindowsPackage
{
    /// <summary>The package's URI scheme.</summary>
    public const string Scheme = "lormetra-bridge";

    /// <summary>The packaged startup task's ID.</summary>
    public const string StartupTaskId = "LormeTraBridge";

    /// <summary>The native host's executable, in the package's root.</summary>
    public const string Program = "LormeTraBridge.exe";

    /// <summary>The version token of the package's own versioning.</summary>
    public const string VersionToken = "0.0.0.0";

    /// <summary>
    /// Each part of a Store version is at most 65535, so the short version's numbers and the build
    /// all stay within it.
    /// </summary>
    private const int Largest = 65535;

    /// <summary>The Microsoft Store's version: the short version then the
    /// build number.</summary>
    public static string StoreVersion(string shortVersion, int build)
    {
        // Five digits are allowed by the pattern, so 99999 passes here and is caught by the range
        // check below.
        var match = ShortVersion().Match(shortVersion);
        if (!match.Success)
            throw new ArgumentException(
                $"The bridge's version is two numbers, like 1.0: not {shortVersion}.",
                nameof(shortVersion));
        // Build 0 is refused, so a Store version always ends in a build of 1 to 65535.
        if (build is < 1 or > Largest)
            throw new ArgumentException(
                $"A build is numbered 1 to {Largest}: not {build}.",
                nameof(build));
        foreach (var part in new[] { match.Groups[1].Value, match.Groups[2].Value })
        {
            if (int.Parse(part, CultureInfo.InvariantCulture) is var n && n > Largest)
                throw new ArgumentException($"{shortVersion}: each number is at most {Largest}.",
                    nameof(shortVersion));
        }
        return string.Create(CultureInfo.InvariantCulture, $"{shortVersion}.{build}.0");
    }

    /// <summary>
    /// A release's <c>[Major].[Minor]</c>: two numbers of at most five digits
    /// each.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,5})\.(\d{1,5})$")]
    private static partial Regex ShortVersion();
}

/// <summary>
/// One line of the bridge's setup checklist: a step, whether it is done, and
/// a hint.
/// </summary>
public sealed record SetupStep(string Title, bool Done, string Hint);
