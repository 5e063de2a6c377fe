using System.Diagnostics;

namespace Talritor.Bridge.Agent;

/// <summary>Rules of the loopback page that HelloBrowser.Get launches for a Windows Hello assertion.</summary>
public static class HelloBrowserProtocol
{
    /// <summary>
    /// The text the assertion signs. The relay checks the proof against the challenge text alone,
    /// so the text is passed on unchanged once the credential id and the text are known to be usable.
    /// </summary>
    public static string GetSignInText(string credentialId, string signingText)
    {
        if (string.IsNullOrWhiteSpace(credentialId) || string.IsNullOrEmpty(signingText) || signingText.Contains('\0'))
            throw new InvalidOperationException("Windows Hello 凭据或挑战无效。");
        return signingText;
    }

    public static class LaunchHost
    {
        /// <summary>The page's host name, which resolves to the loopback address the listener is bound to.</summary>
        public const string Name = "callback.example";

        /// <summary>Only a plain http page on the launch host with an explicit port may be opened.</summary>
        public static void AssertAllowed(Uri page)
        {
            if (!page.IsAbsoluteUri || page.Scheme != Uri.UriSchemeHttp || page.Host != Name || page.IsDefaultPort ||
                page.UserInfo.Length > 0 || page.Query.Length > 0)
                throw new InvalidOperationException("Windows Hello 验证链接无效。");
        }
    }
}

public static class HelloBrowserIntent
{
    /// <summary>The request path without its query, fragment or trailing slashes.</summary>
    public static string NormalizeStatusPath(string target)
    {
        var end = target.IndexOfAny(['?', '#']);
        var path = (end < 0 ? target : target[..end]).TrimEnd('/');
        return path.Length == 0 ? "/" : path;
    }
}

public static class ProcessLauncher
{
    /// <summary>Opens a link with the user's default handler.</summary>
    public static void OpenLink(string link) => Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose();
}

/// <summary>What the launched page posts back: its launch token and the platform authenticator's answer.</summary>
public sealed record HelloAssertion(string? launchToken, string? type, string? id, HelloAssertionResponse? response, HelloAssertionError? error, string? pid);
public sealed record HelloAssertionResponse(string? authenticatorData, string? clientDataJSON, string? signature, string? userHandle);
public sealed record HelloAssertionError(string? name, string? message);

/// <summary>The fields of WebAuthn client data that HelloBrowser.Get checks.</summary>
public sealed record WebClientData(string? type, string? challenge, string? origin);
