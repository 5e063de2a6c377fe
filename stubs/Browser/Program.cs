// Stands in for the desktop's browser and link opener, found as xdg-open on PATH (what .NET's
// Process.Start runs for a URL with UseShellExecute). It contacts only this machine:
// - a URL whose host resolves to a loopback address (the account sign-in at account.idp.example)
//   is followed through its redirects, up to the client's loopback callback; STUB_ACCOUNT, when
//   set, is added as login_hint so the sign-in approves that account;
// - any other https URL with a redirect_uri on localhost or 127.0.0.1 (a provider's sign-in page,
//   which is never contacted) is completed at once: redirect_uri?code=<random>&state=<state>.
// It writes nothing to standard output, which may be the calling agent's own channel.
//   stubs/bin/xdg-open <url>
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var url)) { Console.Error.WriteLine("Usage: xdg-open <url>"); return 2; }
using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
var query = QueryHelpers.ParseQuery(url.Query);
if (!await Local(url))
{
    if (!Uri.TryCreate(query.GetValueOrDefault("redirect_uri").ToString(), UriKind.Absolute, out var callback) || !callback.IsLoopback)
    {
        Console.Error.WriteLine("xdg-open stand-in: only this machine is reachable; " + url.Host + " is not opened.");
        return 1;
    }
    url = new(QueryHelpers.AddQueryString(callback.AbsoluteUri, new Dictionary<string, string?>
    {
        ["code"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), ["state"] = query.GetValueOrDefault("state").ToString()
    }));
}
else if (Environment.GetEnvironmentVariable("STUB_ACCOUNT") is { Length: > 0 } account && !query.ContainsKey("login_hint"))
    url = new(QueryHelpers.AddQueryString(url.AbsoluteUri, "login_hint", account));
for (var hop = 0; hop < 10; hop++)
{
    using var response = await http.GetAsync(url);
    if ((int)response.StatusCode is < 300 or > 399 || response.Headers.Location is null)
    {
        if (!response.IsSuccessStatusCode) Console.Error.WriteLine($"xdg-open stand-in: {url.GetLeftPart(UriPartial.Path)} answered {(int)response.StatusCode}.");
        return response.IsSuccessStatusCode ? 0 : 1;
    }
    url = new(url, response.Headers.Location);
    if (!await Local(url)) { Console.Error.WriteLine("xdg-open stand-in: not following a redirect off this machine."); return 1; }
}
return 1;

static async Task<bool> Local(Uri url)
{
    try { return url.IsLoopback || url.HostNameType == UriHostNameType.Dns && (await Dns.GetHostAddressesAsync(url.DnsSafeHost)).All(IPAddress.IsLoopback); }
    catch (System.Net.Sockets.SocketException) { return false; }
}
