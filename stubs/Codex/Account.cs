// Part of the Codex app-server stand-in: ChatGPT sign-in and the account's limits and usage.
// account/login/start serves http://localhost:<port>/auth/callback; a request there with the login's
// state signs the local user in (kept in $CODEX_HOME/auth.json). Every turn run while signed in is
// added to $CODEX_HOME/account-usage.jsonl, from which the rate limits and usage reads are derived.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CodexStandIn;

sealed partial class Server
{
    const long FiveHours = 300, Week = 10080;
    static readonly Dictionary<string, (long FiveHours, long Week)> Budgets = new() { ["plus"] = (200_000, 2_000_000), ["pro"] = (2_000_000, 20_000_000) };
    readonly List<TcpListener> listeners = [];
    string AuthFile => Path.Combine(Home, "auth.json");
    string UsageFile => Path.Combine(Home, "account-usage.jsonl");

    JsonObject StartLogin(JsonObject p)
    {
        if (Str(p, "type") != "chatgpt") throw new RpcException("unsupported login type: " + Str(p, "type"));
        StopLogin();
        var loginId = Guid.NewGuid().ToString();
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var challenge = Convert.ToBase64String(SHA256.HashData(RandomNumberGenerator.GetBytes(32))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var v4 = new TcpListener(IPAddress.Loopback, 0);
        v4.Start();
        var port = ((IPEndPoint)v4.LocalEndpoint).Port;
        lock (listeners) listeners.Add(v4);
        try { var v6 = new TcpListener(IPAddress.IPv6Loopback, port); v6.Start(); lock (listeners) listeners.Add(v6); }
        catch (SocketException) { }
        lock (listeners) foreach (var listener in listeners) _ = Accept(listener, loginId, state);
        var redirect = $"http://localhost:{port}/auth/callback";
        var url = "https://auth.openai.com/oauth/authorize?response_type=code&client_id=app_codex_stand_in&redirect_uri=" + Uri.EscapeDataString(redirect) +
            "&scope=openid%20profile%20email%20offline_access&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state;
        return new JsonObject { ["type"] = "chatgpt", ["loginId"] = loginId, ["authUrl"] = url };
    }

    void StopLogin()
    {
        lock (listeners) { foreach (var listener in listeners) listener.Stop(); listeners.Clear(); }
    }

    async Task Accept(TcpListener listener, string loginId, string state)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var target = (await reader.ReadLineAsync())?.Split(' ') is [_, var t, ..] ? t : "";
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                var uri = new Uri(new Uri("http://localhost/"), target);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // The code itself is never exchanged, and the PKCE verifier is hashed and
                // discarded: any non-empty code with the right state signs in a local account on
                // the plus plan whose email is built from the OS user name. The real Codex login
                // exchanges the code and its verifier for tokens at the OpenAI auth server.
                var (status, body, done) = uri.AbsolutePath != "/auth/callback" ? (404, "Not found.", false)
                    : query["state"] != state ? (400, "State mismatch.", false)
                    : string.IsNullOrEmpty(query["code"]) ? (400, "Sign-in failed: " + (query["error"] ?? "no code"), false)
                    : (200, "Signed in as " + SignIn() + ". You can close this page.", true);
                var bytes = Encoding.UTF8.GetBytes(body);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(bytes);
                if (!done) continue;
            }
            StopLogin();
            var auth = ReadAuth()!;
            Notify("account/login/completed", new JsonObject { ["loginId"] = loginId, ["success"] = true, ["error"] = null });
            Notify("account/updated", new JsonObject { ["authMode"] = "chatgpt", ["planType"] = Str(auth, "plan") });
            return;
        }
    }

    /// <summary>The signed-in account is the local user's ChatGPT account on the Plus plan.</summary>
    string SignIn()
    {
        var email = Environment.UserName.ToLowerInvariant() + "@example.com";
        var account = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(email))[..16]).ToString();
        Directory.CreateDirectory(Home);
        File.WriteAllText(AuthFile, new JsonObject
        {
            ["auth_mode"] = "chatgpt", ["email"] = email, ["plan"] = "plus", ["account_id"] = account,
            ["logged_in_at"] = Now, ["expires_at"] = Now + 10 * 86400
        }.ToJsonString(Json));
        return email;
    }

    JsonObject? ReadAuth() => File.Exists(AuthFile) ? JsonNode.Parse(File.ReadAllText(AuthFile)) as JsonObject : null;

    JsonObject ReadAccount() => ReadAuth() is { } a
        ? new JsonObject
        {
            ["account"] = new JsonObject { ["type"] = "chatgpt", ["email"] = Str(a, "email"), ["planType"] = Str(a, "plan") },
            ["requiresOpenaiAuth"] = true, ["workspaceRouting"] = new JsonObject { ["chatgptAccountId"] = Str(a, "account_id") }
        }
        : new JsonObject { ["account"] = null, ["requiresOpenaiAuth"] = true };

    /// <summary>The signed-in account, while its access token is still valid.</summary>
    JsonObject Authorized()
    {
        var a = ReadAuth() ?? throw new RpcException("not logged in: sign in with ChatGPT first");
        if (a["expires_at"]!.GetValue<long>() <= Now) throw new RpcException("access token expired: sign in again");
        return a;
    }

    void Record(string model, long tokens, double seconds)
    {
        if (ReadAuth() is not { } a) return;
        File.AppendAllText(UsageFile, new JsonObject { ["account_id"] = Str(a, "account_id"), ["at"] = Now, ["model"] = model, ["tokens"] = tokens, ["seconds"] = seconds }.ToJsonString(Json) + "\n");
        if (a["expires_at"]!.GetValue<long>() > Now) Notify("account/rateLimits/updated", new JsonObject { ["rateLimits"] = Limits(a) });
    }

    (long At, long Tokens, double Seconds)[] Turns(JsonObject a) => File.Exists(UsageFile)
        ? [.. File.ReadLines(UsageFile).Select(l => JsonNode.Parse(l)!).Where(x => Str(x, "account_id") == Str(a, "account_id"))
            .Select(x => (x["at"]!.GetValue<long>(), x["tokens"]!.GetValue<long>(), x["seconds"]!.GetValue<double>()))]
        : [];

    /// <summary>
    /// Limits are worked out here from the turns this stub recorded, against fixed per-plan token
    /// budgets, whereas the real account's limits come from the ChatGPT backend.
    /// </summary>
    JsonObject Limits(JsonObject a)
    {
        var turns = Turns(a);
        var budget = Budgets.GetValueOrDefault(Str(a, "plan"), Budgets["plus"]);
        JsonObject Window(long minutes, long limit)
        {
            var inWindow = turns.Where(x => x.At > Now - minutes * 60).ToArray();
            var used = inWindow.Sum(x => x.Tokens);
            return new JsonObject
            {
                ["usedPercent"] = (int)Math.Min(100, Math.Ceiling(100.0 * used / limit)), ["windowDurationMins"] = minutes,
                ["resetsAt"] = (inWindow.Length > 0 ? inWindow.Min(x => x.At) : Now) + minutes * 60
            };
        }
        return new JsonObject
        {
            ["limitId"] = "codex", ["limitName"] = "Codex", ["primary"] = Window(FiveHours, budget.FiveHours), ["secondary"] = Window(Week, budget.Week),
            ["credits"] = new JsonObject { ["hasCredits"] = false, ["unlimited"] = false, ["balance"] = "0" }, ["planType"] = Str(a, "plan")
        };
    }

    JsonObject ReadRateLimits()
    {
        var a = Authorized();
        var limits = Limits(a);
        return new JsonObject { ["rateLimits"] = limits, ["rateLimitsByLimitId"] = new JsonObject { ["codex"] = limits.DeepClone() }, ["accountId"] = Str(a, "account_id") };
    }

    JsonObject ReadUsage()
    {
        var turns = Turns(Authorized());
        var days = turns.GroupBy(x => DateTimeOffset.FromUnixTimeSeconds(x.At).UtcDateTime.Date).OrderBy(x => x.Key)
            .Select(x => (Date: x.Key, Tokens: x.Sum(t => t.Tokens))).ToArray();
        int current = 0, longest = 0, run = 0;
        for (var i = 0; i < days.Length; i++)
        {
            run = i > 0 && days[i].Date == days[i - 1].Date.AddDays(1) ? run + 1 : 1;
            longest = Math.Max(longest, run);
        }
        if (days.Length > 0 && days[^1].Date >= DateTime.UtcNow.Date.AddDays(-1)) current = run;
        return new JsonObject
        {
            ["summary"] = new JsonObject
            {
                ["lifetimeTokens"] = turns.Sum(x => x.Tokens), ["peakDailyTokens"] = days.Length > 0 ? days.Max(x => x.Tokens) : 0,
                ["longestRunningTurnSec"] = turns.Length > 0 ? (long)Math.Ceiling(turns.Max(x => x.Seconds)) : 0,
                ["currentStreakDays"] = current, ["longestStreakDays"] = longest
            },
            ["dailyUsageBuckets"] = new JsonArray([.. days.Select(x => (JsonNode)new JsonObject { ["startDate"] = x.Date.ToString("yyyy-MM-dd"), ["tokens"] = x.Tokens })])
        };
    }
}
