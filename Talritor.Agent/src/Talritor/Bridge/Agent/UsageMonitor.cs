/*
 * Keeps a cached usage report for the signed-in account by querying the CodexProcess over JSON
 * calls and scanning local files under the codex home folder. It uploads that report to the bridge
 * server when the account key is bound. Refresh builds the report, Upload pushes it, and Bind and
 * Unbind change the server binding and the locally saved key set. A single-slot semaphore runs
 * Refresh, Bind and Unbind one at a time, and Start adds a background timer that calls Refresh on
 * its own. Each change is announced through the emit callback as "usage.updated" with a
 * LocalUsageView.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Talritor.Bridge.Agent;

/// <summary>
/// Available means a report is cached; Bound means its AccountKey is in the saved UsageAccountKeys.
/// SyncError holds the last upload problem, kept apart from the read error.
/// </summary>
public sealed record LocalUsageView(bool Available, bool Bound, UsageReport? Snapshot, string? Error, string? SyncError);

public sealed class UsageMonitor
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    LocalState state;
    BridgeClient bridge;
    CodexProcess codex;
    Action<string, object?> emit;
    readonly LocalUsageScanner localScanner = new();
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The last report built. Refresh sets it to null when the account can't be confirmed, and
    /// reuses its sections when a later read fails.
    /// </summary>
    UsageReport? current;
    /// <summary>
    /// Clock value of the latest Refresh that got past the debounce check, so failed attempts also
    /// count toward the 15-unit throttle.
    /// </summary>
    long attempted;
    long lastPoll;
    /// <summary>
    /// Identity seen by the previous Refresh, used to decide whether the old account key can be
    /// kept when the quota read fails.
    /// </summary>
    string lastIdentity = "";
    string? syncError;
    public UsageMonitor(LocalState state, BridgeClient bridge, CodexProcess codex, Action<string, object?> emit)
    { this.state = state; this.bridge = bridge; this.codex = codex; this.emit = emit; }
    /// <summary>
    /// Returns a default (Undefined) element for a non-object or missing property, so chained
    /// lookups on absent data return fallbacks instead of throwing.
    /// </summary>
    static JsonElement Field(JsonElement p, string name) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) ? v : default;
    static string Text(JsonElement p, string name, string fallback = "") => Field(p, name).ValueKind == JsonValueKind.String ? Field(p, name).GetString() ?? fallback : fallback;
    static long? Number(JsonElement p, string name) => Field(p, name).TryGetInt64Safe(out var value) ? value : null;
    static string Identity(JsonElement a) => (Text(Field(a, "workspaceRouting"), "chatgptAccountId", Text(Field(a, "account"), "email"))).Trim().ToLowerInvariant();
    static UsageSummary? Summary(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        return new UsageSummary(Number(e, "lifetimeTokens"), Number(e, "peakDailyTokens"), Number(e, "longestRunningTurnSec"),
            Number(e, "currentStreakDays"), Number(e, "longestStreakDays"));
    }
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            // Ticks every 30 seconds but only refreshes on the host with a bound key. It also
            // waits until at least 300 clock units have passed since the last poll, unless the
            // last local scan left files pending.
            while (await timer.WaitForNextTickAsync())
            {
                if (state.Settings.DeviceRole == "host" && bridge.Unlocked && codex.Running && state.Settings.UsageAccountKeys.Count > 0 &&
                    (Crypto.Now - lastPoll >= 300 || current?.LocalActivity?.PendingFiles > 0))
                {
                    // Stamped before the call so a failing refresh is not retried on the very next
                    // tick; failures are swallowed to keep the loop alive.
                    lastPoll = Crypto.Now;
                    try
                    {
                        await Refresh(false);
                    }
                    catch
                    {
                    }
                }
            }
        });
    }
    LocalUsageView View(string? error = null) => new(current is not null, current is not null && state.Settings.UsageAccountKeys.Contains(current.AccountKey), current, error, syncError);
    public async Task<LocalUsageView> Refresh(bool force)
    {
        bridge.RequireUnlocked();
        await gate.WaitAsync();
        try
        {
            // An unforced call within 15 clock units of the last attempt returns the cached view
            // without touching the process.
            if (!force && Crypto.Now - attempted < 15 && current is not null) return View();
            attempted = Crypto.Now;
            await codex.Start(state.Settings.CodexPath);
            var account = await codex.Call("account/read", new { refreshToken = false }, TimeSpan.FromSeconds(30));
            var info = Field(account, "account");
            var email = Text(info, "email");
            if (Text(info, "type") != "chatgpt" || string.IsNullOrEmpty(email)) { current = null; return View("请先在电脑登录 Codex 的 ChatGPT 账号。"); }
            var initial = Identity(account);
            JsonElement limits = default, activity = default;
            string? quotaError = null, activityError = null;
            // Quota and activity reads fail on their own; a failure leaves the element as default
            // and records an error string, so the old data for that part is carried forward below.
            try { limits = await codex.Call("account/rateLimits/read", new { }, TimeSpan.FromSeconds(30)); } catch { quotaError = "unavailable"; }
            try { activity = await codex.Call("account/usage/read", new { }, TimeSpan.FromSeconds(30)); } catch { activityError = "unavailable"; }
            // The account is read again after the two calls; if the identity changed in between,
            // the quota and activity may belong to different accounts, so the report is dropped.
            if (Identity(await codex.Call("account/read", new { refreshToken = false }, TimeSpan.FromSeconds(30))) != initial) { current = null; return View("Codex 登录账号已变化，请重新刷新。"); }
            // When the quota read failed, limits is default and this falls back to the first
            // identity.
            var quotaIdentity = Text(limits, "accountId", initial);
            var routing = Text(Field(account, "workspaceRouting"), "chatgptAccountId");
            if (!string.IsNullOrEmpty(routing) && !string.IsNullOrEmpty(quotaIdentity) && !string.Equals(routing.Trim(), quotaIdentity.Trim(), StringComparison.OrdinalIgnoreCase)) { current = null; return View("账号与额度来源不一致，请重新刷新。"); }
            // If quotas failed for the same identity, the previous key is kept, because the
            // fallback identity may hash differently from the accountId used before.
            var key = quotaError is not null && current is not null && lastIdentity == initial
                ? current.AccountKey
                : Crypto.Hash("codex-usage/v1\n" + quotaIdentity);
            lastIdentity = initial;
            // Only a report under the same key can supply carried-forward sections.
            var old = current?.AccountKey == key ? current : null;
            var windows = new List<UsageWindow>();
            UsageCredits? credits = null;
            long? resetCredits = null;
            var buckets = Field(limits, "rateLimitsByLimitId");
            // Uses every entry of rateLimitsByLimitId when it is an object, otherwise a single
            // "codex" entry from rateLimits, capped at 16 buckets.
            foreach (var (limitId, item) in (buckets.ValueKind == JsonValueKind.Object ? buckets.EnumerateObject().Select(x => (x.Name, x.Value)).ToArray() : [("codex", (
                Field(limits, "rateLimits")))]).Take(16))
            {
                foreach (var kind in new[] { "primary", "secondary" })
                {
                    var w = Field(item, kind);
                    var value = Number(w, "usedPercent");
                    // usedPercent is clamped, so 130 is stored as 100 and -5 as 0; a window
                    // without a whole-number usedPercent is skipped.
                    if (value is not null) windows.Add(new(limitId, Text(item, "limitName", limitId), kind, Math.Clamp(value.Value, 0, 100), Number(w, "windowDurationMins"), Number(w, "resetsAt")));
                }
                var itemCredits = Field(item, "credits");
                // Only the first bucket that has a credits object sets the credits.
                if (credits is null && itemCredits.ValueKind == JsonValueKind.Object)
                    credits = new(Field(itemCredits, "hasCredits").ValueKind == JsonValueKind.True, Field(itemCredits, "unlimited").ValueKind == JsonValueKind.True, Text(itemCredits, "balance") is { Length: > 0 } balance ? balance : null);
            }
            if (limits.ValueKind == JsonValueKind.Object) resetCredits = Number(Field(limits, "rateLimitResetCredits"), "availableCount");
            var daily = new List<UsageDay>();
            var dailyBuckets = Field(activity, "dailyUsageBuckets");
            if (dailyBuckets.ValueKind == JsonValueKind.Array)
                foreach (var item in dailyBuckets.EnumerateArray())
                {
                    var date = Text(item, "startDate");
                    // Keeps only yyyy-MM-dd dates with non-negative whole token counts.
                    if (DateOnly.TryParseExact(date, "yyyy-MM-dd", out _) && Number(item, "tokens") is { } tokens && tokens >= 0) daily.Add(new UsageDay(date, tokens));
                }
            var now = Crypto.Now;
            var local = old?.LocalActivity;
            try
            {
                var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
                if (string.IsNullOrWhiteSpace(codexHome)) codexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
                local = await Task.Run(() =>
                {
                    var clock = Stopwatch.StartNew();
                    LocalUsageActivity next;
                    // Scans again with a 64 MiB argument while files remain pending, for up to
                    // about 2000 ms, and returns the last result even if some files are still
                    // pending.
                    do
                    {
                        next = localScanner.Scan(codexHome!, DateTimeOffset.UtcNow, 64L * 1024 * 1024);
                    }
                    while (next.PendingFiles > 0 && clock.ElapsedMilliseconds < 2000);
                    return next;
                });
            }
            catch
            {
                // If scanning throws, the previous local activity is kept but marked Partial.
                if (local is not null) local = local with { Partial = true };
            }
            current = new UsageReport(key, email, Text(info, "planType", "unknown"), now,
                quotaError is null ? now : old?.QuotaAt, activityError is null ? now : old?.ActivityAt,
                quotaError is null ? windows.ToArray() : old?.Windows ?? [],
                activityError is null ? Summary(Field(activity, "summary")) : old?.Summary,
                activityError is null ? daily.GroupBy(x => x.Date).Select(x => x.Last()).OrderBy(x => x.Date).TakeLast(120).ToArray() : old?.Daily ?? [],
                quotaError is null ? credits : old?.Credits,
                quotaError is null ? resetCredits : old?.ResetCredits, quotaError, activityError, local);
            // Cleared before Upload, which sets it again if the sync fails.
            syncError = null;
            if (state.Settings.UsageAccountKeys.Contains(key)) await Upload();
            var view = View();
            emit("usage.updated", view);
            return view;
        }
        catch
        {
            // Any other failure keeps the cached report and returns it with a generic error; the
            // finally block also releases the gate on the early returns above.
            return View("用量读取失败，请确认 Codex 登录与网络连接。");
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Callers hold the gate. A 409 response removes the local binding and saves it, and any other
    /// failure only sets syncError.
    /// </summary>
    async Task Upload()
    {
        if (current is null) return;
        try
        {
            _ = await bridge.Api<JsonElement>("POST", "/v1/usage/snapshots", current);
        }
        catch (BridgeApiException exception) when (exception.StatusCode == 409)
        {
            state.Settings.UsageAccountKeys.Remove(current.AccountKey);
            state.Save();
            syncError = "监控绑定已移除，请重新绑定。";
        }
        catch { syncError = "暂时未能同步到服务器；当前显示电脑读数。"; }
    }
    public async Task<object> Unbind(string id)
    {
        bridge.RequireUnlocked();
        await gate.WaitAsync();
        try
        {
            var accounts = await bridge.Api<UsageAccountView[]>("GET", "/v1/usage");
            // SingleOrDefault also throws if the server lists the id twice.
            var account = accounts.SingleOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("监控绑定不存在。");
            _ = await bridge.Api<JsonElement>("DELETE", "/v1/usage/accounts/" + Uri.EscapeDataString(id));
            // The local key can only be removed when the server's entry carries a snapshot with
            // its AccountKey.
            if (account.Snapshot is not null) { state.Settings.UsageAccountKeys.Remove(account.Snapshot.AccountKey); state.Save(); }
            emit("usage.updated", View());
            return new { ok = true };
        }
        finally { gate.Release(); }
    }
    public async Task<LocalUsageView> Bind()
    {
        // Refresh takes the gate itself, so it must finish before Bind acquires it; SemaphoreSlim
        // is not reentrant and waiting while holding it would deadlock.
        var read = await Refresh(true);
        if (!read.Available || read.Error is not null) throw new InvalidOperationException(read.Error ?? "请先登录 Codex。");
        await gate.WaitAsync();
        try
        {
            bridge.RequireUnlocked();
            if (current is null) throw new InvalidOperationException("请先登录 Codex 并刷新用量。");
            _ = await bridge.Api<JsonElement>("POST", "/v1/usage/bind", new UsageBindingRequest(current.AccountKey, current.Email, current.Plan));
            state.Settings.UsageAccountKeys.Add(current.AccountKey);
            state.Save();
            syncError = null;
            await Upload();
            var view = View();
            emit("usage.updated", view);
            return view;
        }
        finally { gate.Release(); }
    }
}
internal static class UsageJsonNumber
{
    /// <summary>
    /// TryGetInt64 throws on non-number elements, so the kind is checked first; "12" as a string or
    /// 12.5 both give false with value 0.
    /// </summary>
    public static bool TryGetInt64Safe(this JsonElement e, out long value) { value = 0; return e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out value); }
}
