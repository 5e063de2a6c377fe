/*
 * Signs the user in through an OpenID Connect authorization code flow with PKCE and a loopback
 * redirect. Login loads the discovery document and checks its issuer, then opens the browser and
 * waits up to five minutes for the callback on a local listener. It checks state, exchanges the
 * code along with the verifier, and validates the id token against the JWKS, issuer, audience,
 * lifetime and nonce before returning the access token. Endpoint restricts every discovered URL to
 * https on the identity host.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace Talritor.Bridge.Agent;

public static class AccountLogin
{
    private const string Issuer = "https://account.idp.example/realms/main";
    /// <summary>
    /// Failures throw InvalidOperationException; the timeout or the caller's token surfaces as
    /// cancellation.
    /// </summary>
    public static async Task<string> Login(CancellationToken ct)
    {
        using var http = new HttpClient();
        var discovery = await http.GetFromJsonAsync<JsonElement>(
            "https://account.idp.example/realms/main/.well-known/openid-configuration", ct);
        // An exact string comparison, so even a trailing slash difference fails.
        if (discovery.GetProperty("issuer").GetString() != Issuer)
            throw new InvalidOperationException("Account issuer 不匹配。");
        using var listener = new HttpListener();
        // The redirect_uri sent twice below must match this prefix and port exactly.
        listener.Prefixes.Add("http://127.0.0.1:8876/");
        listener.Start();
        // The verifier, state and nonce are new for every login and are checked later in this
        // method.
        var verifier = Crypto.RandomToken(48);
        var state = Crypto.RandomToken(32);
        var nonce = Crypto.RandomToken(32);
        // PKCE S256 takes base64url of SHA-256(verifier) without padding; the 32-byte digest gives
        // 44 characters, and trimming the single '=' leaves 43.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var query = new Dictionary<string, string>
        {
            ["client_id"] = "YOUR_CLIENT_ID",
            ["redirect_uri"] = "http://127.0.0.1:8876/callback",
            ["response_type"] = "code",
            ["scope"] = "openid profile codex.devices",
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state,
            ["nonce"] = nonce
        };
        // UseShellExecute opens the URL in the user's default browser.
        Process.Start(new ProcessStartInfo(
            Endpoint("authorization_endpoint", ref discovery) + "?" +
            string.Join("&", query.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)))
            ) { UseShellExecute = true });
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The five-minute limit covers waiting for the callback; the caller's token can still
        // cancel earlier.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        HttpListenerContext context;
        // Any other path, such as a favicon request, gets a 404 and the wait continues.
        while (true)
        {
            context = await listener.GetContextAsync().WaitAsync(timeout.Token);
            if (context.Request.Url?.AbsolutePath == "/callback") break;
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        var callback = context.Request.QueryString;
        var code = callback["code"];
        // Valid only when state matches, a code is present and no error parameter came back.
        var valid = callback["state"] == state && !string.IsNullOrEmpty(code) && callback["error"] == null;
        // The browser gets a page in both cases before the method throws, so the user sees the
        // outcome.
        var body = Encoding.UTF8.GetBytes(valid
            ? "Account sign-in completed. You can return to AicgLinks."
            : "Sign-in was rejected. Return to AicgLinks.");
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.Headers["Cache-Control"] = "no-store";
        await context.Response.OutputStream.WriteAsync(body, ct);
        context.Response.Close();
        listener.Stop();
        if (!valid) throw new InvalidOperationException("Account 登录失败或 state 不匹配。");
        var exchange = await http.PostAsync(Endpoint("token_endpoint", ref discovery), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = "YOUR_CLIENT_ID",
            ["redirect_uri"] = "http://127.0.0.1:8876/callback",
            ["code"] = code!,
            ["code_verifier"] = verifier
        }), ct);
        if (!exchange.IsSuccessStatusCode) throw new InvalidOperationException("Account 授权码交换失败。");
        var tokens = await exchange.Content.ReadFromJsonAsync<JsonElement>(ct);
        var jwks = await http.GetStringAsync(Endpoint("jwks_uri", ref discovery), ct);
        // With MapInboundClaims off, the claim stays named "nonce", so FindFirst below can find
        // it.
        var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
        var principal = handler.ValidateToken(tokens.GetProperty("id_token").GetString(),
            new TokenValidationParameters
            {
                ValidateIssuer = true, ValidIssuer = Issuer,
                ValidateAudience = true, ValidAudience = "YOUR_CLIENT_ID",
                ValidateLifetime = true,
                IssuerSigningKeys = new JsonWebKeySet(jwks).GetSigningKeys(),
                ValidAlgorithms = ["RS256"],
                ClockSkew = TimeSpan.FromSeconds(20)
            }, out _);
        // Ties the id token to this sign-in attempt, not to a replayed one.
        if (principal.FindFirst("nonce")?.Value != nonce)
            throw new InvalidOperationException("Account nonce 验证失败。");
        return tokens.GetProperty("access_token").GetString()!;
    }
    private static string Endpoint(string name, ref JsonElement discovery)
    {
        var value = discovery.GetProperty(name).GetString()!;
        var uri = new Uri(value);
        // For example, an http URL or a URL on another host throws instead of being called.
        if (uri.Scheme != "https" || uri.Host != "account.idp.example")
            throw new InvalidOperationException("Account 端点无效。");
        return value;
    }
}
