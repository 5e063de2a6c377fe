// Stands in for the OpenID Connect account sign-in service that AccountLogin uses
// (https://account.idp.example, issuer .../realms/main): discovery, an authorize endpoint that
// approves at once and redirects to the client's loopback redirect_uri with code and state, the
// token endpoint (authorization code with PKCE S256) answering an RS256 id token and an access
// token, and the JWKS. The subject is the authorize request's login_hint, or a new random one.
// The relay takes the access token to enroll a device into that subject's account.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Talritor.Bridge;

static class Account
{
    const string Issuer = "https://account.idp.example/realms/main";
    const string Endpoints = Issuer + "/protocol/openid-connect";
    static readonly RSA Key = RSA.Create(2048);
    static readonly string KeyId = Crypto.Id();
    static readonly ConcurrentDictionary<string, Grant> Codes = new();
    static readonly ConcurrentDictionary<string, (string Subject, long ExpiresAt)> AccessTokens = new();
    sealed record Grant(string Subject, string ClientId, string RedirectUri, string Challenge, string? Nonce, long ExpiresAt);

    /// <summary>The subject an unexpired access token was issued for, or null.</summary>
    public static string? Subject(string? accessToken) =>
        accessToken is not null && AccessTokens.TryGetValue(accessToken, out var token) && token.ExpiresAt > Crypto.Now ? token.Subject : null;

    public static void Map(WebApplication app)
    {
        app.MapGet("/realms/main/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer,
            ["authorization_endpoint"] = Endpoints + "/auth",
            ["token_endpoint"] = Endpoints + "/token",
            ["jwks_uri"] = Endpoints + "/certs",
            ["response_types_supported"] = new[] { "code" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
        }));

        app.MapGet("/realms/main/protocol/openid-connect/auth", (HttpRequest request) =>
        {
            var q = request.Query;
            string redirect = q["redirect_uri"].ToString(), clientId = q["client_id"].ToString(), challenge = q["code_challenge"].ToString();
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var callback) || callback.Scheme != "http" || !callback.IsLoopback)
                return Results.BadRequest(new { error = "invalid_request", error_description = "redirect_uri must be a loopback address." });
            if (q["response_type"] != "code" || clientId == "" || q["code_challenge_method"] != "S256" || challenge == "")
                return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["error"] = "invalid_request", ["state"] = q["state"] }));
            var subject = q["login_hint"].ToString() is { Length: > 0 } hint ? hint : "user-" + Crypto.Id();
            var code = Crypto.RandomToken();
            Codes[code] = new(subject, clientId, redirect, challenge, q["nonce"].ToString() is { Length: > 0 } nonce ? nonce : null, Crypto.Now + 120);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"] }));
        });

        app.MapPost("/realms/main/protocol/openid-connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // A code is good once, for the client and redirect it was issued to, within two
            // minutes, and only with the verifier whose S256 hash was sent to authorize.
            if (form["grant_type"] != "authorization_code" || !Codes.TryRemove(form["code"].ToString(), out var grant) || grant.ExpiresAt < Crypto.Now
                || form["client_id"] != grant.ClientId || form["redirect_uri"] != grant.RedirectUri
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != grant.Challenge)
                return Results.BadRequest(new { error = "invalid_grant" });
            var now = Crypto.Now;
            var claims = new Dictionary<string, object> { ["iss"] = Issuer, ["sub"] = grant.Subject, ["aud"] = grant.ClientId, ["iat"] = now, ["exp"] = now + 300 };
            if (grant.Nonce is not null) claims["nonce"] = grant.Nonce;
            var accessToken = Crypto.RandomToken();
            AccessTokens[accessToken] = (grant.Subject, now + 600);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 600, ["id_token"] = Sign(claims), ["scope"] = "openid profile codex.devices"
            });
        });

        app.MapGet("/realms/main/protocol/openid-connect/certs", () =>
        {
            var key = Key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } });
        });
    }

    static string Sign(Dictionary<string, object> claims)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = KeyId }));
        var body = header + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        return body + "." + Base64Url.EncodeToString(Key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
