/*
 * Runs this agent's request surface. Handle takes a method name and JSON parameters, either from
 * the local UI or from a paired controller through Remote, and routes them to the Codex child
 * process, the relay bridge, collaboration, Antigravity chat or workspace file access.
 * Notifications and server requests from the Codex process come back through the constructor's
 * handlers and ServerRequest. Those handlers keep activeTurns, finishedTurns and the approval and
 * question inboxes current, and rebroadcast events to paired devices while the bridge is unlocked.
 * Thread-changing RPCs pass one at a time through threadGate, and file writes pass through
 * filesGate. Questions raised through the phone MCP server are tied to a thread by the random
 * context token that RpcCore places in that server's environment.
 */
using System.Diagnostics;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talritor.Bridge.Agent;

public sealed class Controller
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. They are used when
    /// reading collaborator ids and when turning RPC results back into JSON for the remote
    /// conversation event.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConversationOrder conversationOrder;
    private readonly Action<string, object?> emit;
    private readonly UsageMonitor usage;
    private readonly LocalState state;
    private readonly TextCollaboration collaboration;
    private readonly BridgeClient bridge;
    private readonly CodexProcess codex;
    private readonly RemoteControl remoteControl;
    private readonly AntigravityChat antigravityChat;
    /// <summary>
    /// The last remote RPC handled by Remote and its outcome. It is written and read with Volatile
    /// so the status method reports the latest value set from any thread.
    /// </summary>
    private RemoteStatus? lastRemote;
    /// <summary>
    /// Counts rpc.request messages that passed the authorisation and allowlist checks. It is
    /// incremented with Interlocked and reported by status.
    /// </summary>
    private long remoteCount;
    /// <summary>
    /// Maps the random token given to each started, resumed or forked thread's phone MCP server to
    /// that thread's id. AskQuestion, collaboration.run and phone.tool use it to find the thread
    /// behind a request.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> questionContexts = new();
    /// <summary>
    /// Questions asked through AskQuestion that are still waiting, keyed by prompt request id. The
    /// stored thread and turn let CancelMcpQuestions release them when that turn completes.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpQuestion> mcpQuestions = new();
    private sealed record McpQuestion(string Thread, string Turn, TaskCompletionSource<JsonElement> Done);
    private sealed record RemoteStatus(long At, string Method, string Outcome);
    private readonly QuestionInbox questions = new();
    /// <summary>
    /// Lets only one thread- or turn-changing Codex call run at a time; see Rpc.
    /// </summary>
    private readonly SemaphoreSlim threadGate = new(1, 1);
    /// <summary>
    /// Turn ids already reported as completed, used as a set so that a late turn/start result
    /// cannot mark a finished turn active again. It is trimmed when it grows past 4096 entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> finishedTurns = new();
    private readonly ApprovalInbox approvals = new();
    /// <summary>
    /// In-flight phone tool calls by request id. Each entry holds the device that must answer and
    /// the source that Remote completes when its tool.result arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string DeviceId, TaskCompletionSource<JsonElement> Result)> phoneCalls = new();
    /// <summary>
    /// Maps a thread id to the id of its in-progress turn. It is set on turn/started or a
    /// successful turn/start and cleared on turn/completed for the same turn. Its count gates role
    /// changes, and it guards steering, interruption and thread management.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> activeTurns = new();
    /// <summary>
    /// Serialises WriteFile, so the hash check and the replace of one edit cannot interleave with
    /// another edit.
    /// </summary>
    private readonly SemaphoreSlim filesGate = new(1, 1);

    /// <summary>
    /// Builds every collaborator from LocalState's directory and wires the event hooks. The notify
    /// callback receives each local UI event as a name plus a payload.
    /// </summary>
    public Controller(Action<string, object?> notify)
    {
        emit = notify;
        state = new LocalState();
        collaboration = new TextCollaboration(state.DirectoryPath);
        var cli = new AntigravityCli(state.DirectoryPath);
        antigravityChat = new AntigravityChat(cli.List, cli.Exchange);
        conversationOrder = new ConversationOrder(Path.Combine(state.DirectoryPath, "conversation-order.json"));
        bridge = new BridgeClient(state, emit);
        remoteControl = new RemoteControl(state, bridge, emit);
        // When the bridge is invalidated, work that depends on the unlocked session is cancelled:
        // remote calls, running collaborations and cached Antigravity chat state.
        bridge.Invalidated = () =>
        {
            remoteControl.Cancel();
            collaboration.CancelActive();
            antigravityChat.Clear();
        };
        codex = new CodexProcess(emit);
        usage = new UsageMonitor(state, bridge, codex, emit);
        usage.Start();
        bridge.Message = Remote;
        codex.Request = ServerRequest;
        // When the Codex process stops, running collaborations are cancelled and every pending
        // approval is resolved with reason disconnected.
        codex.Stopped = () =>
        {
            collaboration.CancelActive();
            return ResolveApprovals(approvals.All(), "disconnected");
        };
        // Handles every Codex notification. All of them except account notifications are broadcast
        // to paired devices as codex.event after the local bookkeeping.
        codex.Notification = async m =>
        {
            // Account notifications only trigger a forced usage refresh, for account/updated or
            // account/rateLimits/updated and only while unlocked. They return before the
            // broadcast.
            if (Str(m, "method", "").StartsWith("account/", StringComparison.Ordinal))
            {
                if (bridge.Unlocked && Str(m, "method", "") is "account/updated" or "account/rateLimits/updated") _ = usage.Refresh(true);
                return;
            }
            if (m.TryGetProperty("params", out var parameters))
            {
                var id = Str(parameters, "threadId");
                var method = Str(m, "method");
                // A turn starting or completing moves its thread up the activity order, and the
                // new order is sent to the UI and to peers.
                if (!string.IsNullOrEmpty(id) && method is "turn/started" or "turn/completed")
                    await OrderChanged(conversationOrder.Touch(id));
                if (method == "serverRequest/resolved" && parameters.TryGetProperty("requestId", out var requestIdElement))
                {
                    // The request id's raw JSON text is the key, so a string id keeps its quotes
                    // and a numeric id stays bare. Both inboxes are looked up with that same form.
                    var requestId = requestIdElement.GetRawText();
                    // A request the server reports as resolved is dropped from whichever inbox
                    // holds it, and clients are told so they can close the prompt.
                    if (approvals.Resolve(requestId, out _))
                        await ApprovalResolved(requestId, "resolved");
                    if (questions.Resolve(requestId))
                    {
                        emit("codex.question.resolved", new { requestId });
                        if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.question.resolved", requestId });
                    }
                }
                if (method == "turn/started" && parameters.TryGetProperty("turn", out var turn))
                    activeTurns[id] = Str(turn, "id");
                if (method == "turn/completed")
                {
                    if (parameters.TryGetProperty("turn", out var ended))
                    {
                        // Approvals still open for the finished turn can no longer be answered, so
                        // they are resolved with reason turnEnded.
                        await ResolveApprovals(approvals.ForTurn(id, Str(ended, "id")), "turnEnded");
                        finishedTurns[Str(ended, "id")] = true;
                        collaboration.EndTurn(Str(ended, "id"));
                        // Keeps the set bounded. At 4097 entries, up to 2048 keys other than the
                        // current turn are removed, which leaves about 2049. Which keys go depends
                        // on dictionary enumeration order.
                        if (finishedTurns.Count > 4096)
                        {
                            foreach (var old in finishedTurns.Keys.Where(x => x != Str(ended, "id")).Take(2048))
                                finishedTurns.TryRemove(old, out _);
                        }
                        // ask_user questions still waiting on this turn are completed with empty
                        // answers.
                        await CancelMcpQuestions(id, Str(ended, "id"));
                        // Removes the thread's entry only if it still names this turn, so a newer
                        // turn already recorded for the thread stays.
                        if (activeTurns.GetValueOrDefault(id) == Str(ended, "id")) activeTurns.TryRemove(id, out _);
                    }
                }
            }
            if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.event", message = m });
        };
    }

    /// <summary>
    /// Reads a string property and returns fallback when the property is absent, null or not a
    /// string. For example, a numeric 5 gives the fallback.
    /// </summary>
    private static string Str(JsonElement p, string name, string fallback = "") =>
        p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    /// <summary>
    /// Accepts only a non-empty GUID in the hyphenated 8-4-4-4-12 D format; anything else throws.
    /// </summary>
    private static Guid Id(JsonElement p, string name) =>
        Guid.TryParseExact(Str(p, name), "D", out var id) && id != Guid.Empty ? id
            : throw new InvalidOperationException("Antigravity 对话标识无效。");

    /// <summary>
    /// The single entry point for local UI calls and, through Remote, for allowed controller calls.
    /// Most cases call RequireUnlocked first. Results are plain objects or JSON elements for the
    /// caller to serialise.
    /// </summary>
    public async Task<object?> Handle(string method, JsonElement p)
    {
        // On a controller device, methods listed in RemoteControl.Forwarded are sent to the
        // selected host instead of being run here.
        if (state.Settings.DeviceRole == "controller" && RemoteControl.Forwarded.Contains(method))
            return await remoteControl.Call(method, p);
        switch (method)
        {
            case "device.access":
                bridge.RequireUnlocked();
                return await bridge.Api<JsonElement>("GET", "/v1/device/access", null);
            case "device.access.save":
                return await SaveDeviceAccess(p);
            case "target.select":
                return await SelectTarget(p);
            case "status":
                // Returns a snapshot for the UI: build, process, bridge state, whether Codex runs,
                // the number of threads with an active turn, and the remote-call counters.
                return new { version = AgentBuild.Version, processId = Environment.ProcessId, local = bridge.Status(), running = codex.Running, activeTurns = activeTurns.Count, remoteCount = Interlocked.Read(ref remoteCount), lastRemote = Volatile.Read(ref lastRemote), settings = state.Settings };
            case "modelProfiles.read":
                if (!AgentBuild.Collaboration) throw new InvalidOperationException("Model collaboration is disabled in this release.");
                bridge.RequireUnlocked();
                // Provider profiles can be read and saved only in the host role.
                if (state.Settings.DeviceRole != "host") throw new InvalidOperationException("Edit provider settings on the controlled computer.");
                return collaboration.ReadProfiles();
            case "modelProfiles.save":
                if (!AgentBuild.Collaboration) throw new InvalidOperationException("Model collaboration is disabled in this release.");
                bridge.RequireUnlocked();
                if (state.Settings.DeviceRole != "host") throw new InvalidOperationException("Edit provider settings on the controlled computer.");
                collaboration.SaveProfiles(p.GetProperty("profiles"));
                return new { saved = true };
            case "collaboration.read":
                bridge.RequireUnlocked();
                return await collaboration.Read(Str(p, "threadId"));
            case "antigravity.models":
                bridge.RequireUnlocked();
                return new { models = await antigravityChat.Models() };
            case "antigravity.chat.send":
                bridge.RequireUnlocked();
                // An empty reviewer string is passed on as null.
                return antigravityChat.Send(Id(p, "chatId"), Id(p, "requestId"), Str(p, "model"),
                    Str(p, "reviewer") is { Length: > 0 } reviewer ? reviewer : null, Str(p, "text"));
            case "antigravity.chat.read":
                bridge.RequireUnlocked();
                return antigravityChat.Read(Id(p, "chatId"), Id(p, "requestId"));
            case "antigravity.chat.cancel":
                bridge.RequireUnlocked();
                antigravityChat.Cancel(Id(p, "chatId"), Id(p, "requestId"));
                return new { ok = true };
            case "collaboration.save":
            {
                bridge.RequireUnlocked();
                var threadId = Str(p, "threadId");
                // Collaborators cannot change while the thread has a turn in progress.
                if (activeTurns.ContainsKey(threadId)) throw new InvalidOperationException("Wait for the current turn before changing collaborators.");
                collaboration.Save(threadId, JsonSerializer.Deserialize<string[]>(p.GetProperty("ids"), Json) ?? []);
                return new { saved = true };
            }
            case "collaboration.run":
            {
                bridge.RequireUnlocked();
                // The context token must be one issued by RpcCore. It yields the thread, and the
                // turn is whichever one is active now, or empty.
                if (!questionContexts.TryGetValue(Str(p, "context"), out var threadId))
                    throw new InvalidOperationException("Invalid conversation context.");
                var turnId = activeTurns.GetValueOrDefault(threadId) ?? "";
                // Questions from the collaboration are routed through AskQuestion under the same
                // context. The last callback tells the run whether to continue: the bridge must be
                // unlocked, and the captured turn must be neither finished nor replaced. With no
                // active turn the captured id is empty, and the check fails because the lookup
                // returns null.
                return await collaboration.Run(threadId, turnId, p.GetProperty("arguments"),
                    (questions, cancellation) => AskQuestion(JsonSerializer.SerializeToElement(new { context = Str(p, "context"), questions }, Json), cancellation),
                    () => bridge.Unlocked && !finishedTurns.ContainsKey(turnId) && activeTurns.GetValueOrDefault(threadId) == turnId);
            }
            case "guidance.read":
                bridge.RequireUnlocked();
                return new { text = ReadGuidance() };
            case "guidance.save":
                bridge.RequireUnlocked();
                return SaveGuidance(p);
            case "configure":
                // Locks the bridge before changing the relay, Codex path or workspace. Each
                // parameter that is not given keeps its current value.
                await bridge.Lock();
                state.Configure(Str(p, "relay", state.Settings.Relay), Str(p, "codexPath", state.Settings.CodexPath),
                    Str(p, "workspace", state.Settings.Workspace));
                return state.Settings;
            case "account.bind":
                return await bridge.Enroll(Str(p, "password"));
            case "unlock":
                return await bridge.Unlock(Str(p, "password"), false);
            case "hello.unlock":
                return await bridge.Unlock(null, true);
            case "hello.enable":
                return await bridge.EnableHello(Str(p, "password"));
            case "lock":
                await bridge.Lock();
                return new { ok = true };
            case "password.change":
                return await bridge.ChangePassword(Str(p, "currentPassword"), Str(p, "newPassword"));
            case "devices":
                bridge.RequireUnlocked();
                return await bridge.Api<JsonElement>("GET", "/v1/devices", null);
            case "device.revoke":
                return await bridge.Api<JsonElement>("DELETE", $"/v1/devices/{Uri.EscapeDataString(Str(p, "id"))}", null);
            case "pair.invite":
                return await bridge.Api<JsonElement>("POST", "/v1/pairing/invite", new { });
            case "pairs":
                await bridge.RefreshPairs();
                return bridge.Pairs;
            case "pair.remove":
                return await bridge.Api<JsonElement>("DELETE", $"/v1/pairs/{Uri.EscapeDataString(Str(p, "id"))}", null);
            case "codex.login":
                bridge.RequireUnlocked();
                if (state.Settings.DeviceRole != "host")
                    throw new InvalidOperationException("控制端无需登录本机 Codex，请在被控端登录。");
                return await StartCodexLogin();
            case "usage.current":
                return await usage.Refresh(false);
            case "usage.bind":
                if (state.Settings.DeviceRole != "host")
                    throw new InvalidOperationException("请在被控端绑定 Codex 用量账号。");
                return await usage.Bind();
            case "usage.accounts":
                bridge.RequireUnlocked();
                return await bridge.Api<JsonElement>("GET", "/v1/usage", null);
            case "usage.unbind":
                return await usage.Unbind(Str(p, "id"));
            case "codex.rpc":
                // A call without params sends an empty object.
                return await Rpc(Str(p, "method"), p.TryGetProperty("params", out var parameters) ? parameters : JsonSerializer.SerializeToElement(new { }));
            case "approval.list":
                bridge.RequireUnlocked();
                await ExpireApprovals();
                return approvals.List();
            case "approval.reply":
                return await Approve(Str(p, "requestId"), Str(p, "decision"));
            case "question.ask":
                return await AskQuestion(p);
            case "question.list":
                bridge.RequireUnlocked();
                return questions.List();
            case "question.reply":
                return await AnswerQuestion(p);
            case "phone.tool":
            {
                if (state.Settings.DeviceRole != "host")
                    throw new InvalidOperationException("控制端不执行本地工具。");
                // The context inside the tool arguments is resolved to a thread through
                // questionContexts.
                var bound = PhoneToolContext.Bind(p, questionContexts);
                return await PhoneTool(bound.Arguments, bound.ThreadId);
            }
            case "files.write":
                bridge.RequireUnlocked();
                return await WriteFile(Str(p, "path"), Str(p, "contentBase64"), Str(p, "expectedSha256"));
            case "files.list":
                bridge.RequireUnlocked();
                return ListDirectory(Str(p, "path"));
            case "attachments.read":
                bridge.RequireUnlocked();
                return await ReadSentImage(Str(p, "id"));
            case "files.read":
                bridge.RequireUnlocked();
                // Offset defaults to 0; a non-numeric offset throws.
                return await ReadFile(Str(p, "path"), p.TryGetProperty("offset", out var offset) ? offset.GetInt64() : 0);
            default:
                throw new InvalidOperationException("不支持的操作。");
        }
    }

    /// <summary>
    /// Changes this device's role through the relay. The change is refused while a turn runs or a
    /// remote call is in flight. Afterwards pending remote work and Antigravity state are dropped,
    /// the target is cleared, and pairs are reloaded.
    /// </summary>
    private async Task<object?> SaveDeviceAccess(JsonElement p)
    {
        bridge.RequireUnlocked();
        if (activeTurns.Count > 0 || remoteControl.Busy)
            throw new InvalidOperationException("请等待本机操作结束后再更改设备角色。");
        var access = await bridge.Api<JsonElement>("POST", "/v1/device/access", p);
        remoteControl.Cancel();
        antigravityChat.Clear();
        state.Settings.DeviceRole = access.GetProperty("role").GetString();
        state.Settings.TargetDeviceId = "";
        state.Save();
        await bridge.RefreshPairs();
        emit("state", bridge.Status());
        return access;
    }

    /// <summary>
    /// Only a controller may pick a target, and the target must be a current pair that is a Windows
    /// host. Pairs are reloaded first, so a pairing removed elsewhere is not accepted.
    /// </summary>
    private async Task<object?> SelectTarget(JsonElement p)
    {
        bridge.RequireUnlocked();
        if (remoteControl.Busy)
            throw new InvalidOperationException("请等待当前请求完成后再切换被控端。");
        await bridge.RefreshPairs();
        var target = Str(p, "deviceId");
        if (state.Settings.DeviceRole != "controller" ||
            !bridge.Pairs.Any(x => x.PeerId == target && x.PeerPlatform == "windows" && x.PeerRole == "host"))
            throw new InvalidOperationException("请先在被控端授权当前设备。");
        remoteControl.Cancel();
        state.Settings.TargetDeviceId = target;
        state.Save();
        emit("state", bridge.Status());
        return bridge.Status();
    }

    /// <summary>
    /// Starts Codex if needed and asks it to begin a login. The browser opens only for an absolute
    /// https URL on one of two fixed hosts, and the call reports started either way.
    /// </summary>
    private async Task<object?> StartCodexLogin()
    {
        await codex.Start(state.Settings.CodexPath);
        var response = await codex.Call("account/login/start", new { type = "chatgpt" });
        if (response.TryGetProperty("authUrl", out var authUrl) &&
            Uri.TryCreate(authUrl.GetString(), UriKind.Absolute, out var uri) &&
            uri.Scheme == "https" && uri.Host is "auth.openai.com" or "chatgpt.com")
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return new { started = true };
    }

    /// <summary>
    /// Methods that create, change or remove threads, turns or queue entries run under threadGate
    /// one at a time. Read-only methods go straight to RpcCore.
    /// </summary>
    private async Task<object?> Rpc(string method, JsonElement parameters) =>
        method is "thread/start" or "thread/resume" or "thread/delete" or "thread/fork" or
            "turn/start" or "turn/steer" or "turn/interrupt" or "thread/archive" or
            "thread/queue/add" or "thread/unarchive" or "thread/queue/start" or
            "thread/queue/delete" or "thread/name/set" ? await WithThreadGate(() => RpcCore(method, parameters)) : await RpcCore(method, parameters);

    /// <summary>
    /// Waits for the single slot and releases it in finally, even when the operation throws.
    /// </summary>
    private async Task<T> WithThreadGate<T>(Func<Task<T>> operation)
    {
        await threadGate.WaitAsync();
        try { return await operation(); }
        finally { threadGate.Release(); }
    }

    /// <summary>
    /// Always sends the new order to the local UI, and to paired devices only while unlocked.
    /// </summary>
    private async Task OrderChanged(ConversationOrderState order)
    {
        emit("conversation.order", order);
        if (bridge.Unlocked)
            await bridge.Broadcast(new
            {
                type = "conversation.order",
                threadId = order.ThreadId,
                connectPinned = order.ConnectPinned,
                connectActivityAt = order.ConnectActivityAt,
                connectOrderVersion = order.ConnectOrderVersion
            });
    }
    /// <summary>
    /// conversationOrder calls back into Codex thread/list with the prepared parameters and merges
    /// in its own pin and activity data.
    /// </summary>
    private Task<JsonObject> ListConversations(JsonObject parameters) =>
        conversationOrder.List(parameters, p => codex.Call("thread/list", p));

    /// <summary>
    /// Validates and reshapes one Codex RPC before forwarding it. Pinning is handled locally,
    /// before Codex is started. Every other method starts Codex and must be on the allowlist, and
    /// most have their parameters rebuilt so that only fields chosen here reach Codex.
    /// </summary>
    private async Task<object?> RpcCore(string method, JsonElement parameters)
    {
        bridge.RequireUnlocked();
        if (method == "connect/thread/pin")
        {
            var threadId = Str(parameters, "threadId");
            if (!parameters.TryGetProperty("pinned", out var pinnedElement) || pinnedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidOperationException("置顶选项无效。");
            var order = conversationOrder.Pin(threadId, pinnedElement.GetBoolean());
            await OrderChanged(order);
            return order;
        }
        await codex.Start(state.Settings.CodexPath);
        if (method is not ("thread/list" or "thread/read" or "thread/fork" or "thread/turns/list" or "thread/items/list" or "thread/queue/list" or "thread/start" or "thread/resume" or "thread/delete" or "turn/start" or "turn/steer" or "model/list" or "turn/interrupt" or "thread/archive" or "thread/name/set" or "thread/unarchive" or "thread/queue/add" or "thread/queue/delete" or "thread/queue/start" or "connect/turn/state"))
            throw new InvalidOperationException("不允许此 Codex 方法。");
        // A mutable copy of the caller's parameters; a JSON null becomes an empty object.
        var p = (JsonNode.Parse(parameters.GetRawText())?.AsObject()) ?? [];
        string? questionContext = null;
        // Answered from activeTurns without calling Codex. It returns an empty string when the
        // thread has no turn in progress.
        if (method == "connect/turn/state") return new { turnId = activeTurns.GetValueOrDefault(Str(parameters, "threadId")) ?? "" };
        if (method == "thread/name/set")
        {
            var threadId = Str(parameters, "threadId");
            var name = Str(parameters, "name").Trim();
            // A title is rejected if it has 121 characters, is empty after trimming, or contains a
            // tab or other control character. A missing thread id, or one over 128 characters, is
            // rejected too.
            if (string.IsNullOrWhiteSpace(threadId) || threadId.Length > 128 || name.Length is < 1 or > 120 || name.Any(char.IsControl))
                throw new InvalidOperationException("Enter a title of 1 to 120 characters.");
            return await codex.Call(method, new { threadId, name });
        }
        // Archive, unarchive and delete are refused during a running turn and forward only the
        // thread id.
        if (method is "thread/archive" or "thread/unarchive" or "thread/delete")
        {
            var id = Str(parameters, "threadId");
            if (activeTurns.ContainsKey(id)) throw new InvalidOperationException("请先停止当前回复，再管理此会话。");
            p = new JsonObject { ["threadId"] = id };
        }
        if (method == "thread/list")
        {
            // Lists all providers when none are given. It always sorts newest activity first,
            // overriding any sort the caller sent.
            if (p["modelProviders"] is null) p["modelProviders"] = new JsonArray();
            p["sortKey"] = "recency_at";
            p["sortDirection"] = "desc";
            return await ListConversations(p);
        }
        if (method is "thread/start" or "thread/resume" or "thread/fork")
        {
            // Start, resume and fork get a parameter object built here. The working directory,
            // approval policy and sandbox are fixed, and only the model and thread id come from
            // the caller.
            var clean = new JsonObject
            {
                ["cwd"] = state.Settings.Workspace,
                ["approvalPolicy"] = "on-request",
                ["sandbox"] = "workspace-write",
            };
            if (p["model"] is not null) clean["model"] = p["model"]!.DeepClone();
            if (method != "thread/start") clean["threadId"] = p["threadId"]?.DeepClone() ?? throw new InvalidOperationException("缺少 threadId。");
            // Resume is refused when the stored thread's working directory, resolved to a full
            // path and compared case-insensitively, differs from the workspace. If Codex already
            // has the thread loaded, the saved read result is returned and no new context token is
            // issued.
            if (method == "thread/resume")
            {
                var saved = await codex.Call("thread/read", new { threadId = p["threadId"]!.GetValue<string>() });
                if (saved.TryGetProperty("thread", out var thread) && thread.TryGetProperty("cwd", out var cwd) &&
                    !string.Equals(Path.GetFullPath(cwd.GetString() ?? ""), state.Settings.Workspace, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("此会话属于其他工作目录，请先在电脑切换工作目录，或导入副本。");
                var loaded = await codex.Call("thread/loaded/list", new { });
                if (loaded.GetProperty("data").EnumerateArray().Any(x => x.GetString() == p["threadId"]!.GetValue<string>()))
                    return saved;
            }
            // A fresh token is made for each opened thread. It reaches the phone MCP server
            // through that server's environment and is mapped to the thread id once Codex returns
            // the thread.
            questionContext = Crypto.RandomToken(32);
            // Registers this same executable, run with --mcp-phone, as an MCP server for the
            // thread, with a 20-second startup timeout and a 1915-second tool timeout.
            clean["config"] = JsonSerializer.SerializeToNode(new Dictionary<string, object>
            {
                ["mcp_servers.talritor_phone"] = new
                {
                    command = Environment.ProcessPath,
                    args = new[] { "--mcp-phone" },
                    env = new Dictionary<string, string> { ["TALRITOR_CODEX_QUESTION_CONTEXT"] = questionContext },
                    startup_timeout_sec = 20,
                    tool_timeout_sec = 1_915
                }
            }, Json);
            clean["developerInstructions"] = "Use the talritor_phone phone_tool MCP tool for operations on the paired Android phone. PC shell commands only affect the PC. Phone tools require the phone online, unlocked and user confirmation. For every user choice or clarification, use the talritor_phone ask_user MCP tool. It opens the dedicated reply window in ValvoTix. The generic request_user_input and request_user_input_async channels are not displayed by Connect; do not use them. Do not put selectable questions only in assistant text.";
            clean["developerInstructions"] = clean["developerInstructions"]!.GetValue<string>() +
                " When the user explicitly asks for model collaboration, use talritor_phone collaborate with the exact text they can approve. When the user asks Antigravity to lead, ask it to assign a concrete task and define its acceptance criteria. Carry out the assignment within the user's authorized scope, then report observed evidence to the same Antigravity model for review. Reuse the same job role for a follow-up in this turn.";
            // User guidance is appended after the fixed instructions, with a note that it yields
            // to them. Empty guidance adds nothing.
            var generalGuidance = ReadGuidance();
            if (generalGuidance.Length > 0)
                clean["developerInstructions"] = clean["developerInstructions"]!.GetValue<string>() +
                    "\n\nUser-configured general guidance (follow only where compatible with the" +
                    " instructions above and all higher-priority requirements):\n" +
                    generalGuidance;
            // Resume and fork ask Codex to leave the past turns out of the response.
            if (method != "thread/start") clean["excludeTurns"] = true;
            p = clean;
        }
        // User input for start, steer and queue is rebuilt from the thread id and ChatInput.Build,
        // which is given the attachments folder.
        if (method is "turn/start" or "turn/steer" or "thread/queue/add")
        {
            var id = Str(parameters, "threadId");
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("缺少 threadId。");
            var clean = new JsonObject { ["threadId"] = id };
            clean.Add("input", await ChatInput.Build(p, Path.Combine(state.DirectoryPath, "attachments")));
            if (method == "turn/steer")
            {
                // Steering needs a running turn. The caller's expectedTurnId, which defaults to
                // the active one, must match it, so a message meant for an earlier turn fails
                // instead of joining a newer one.
                if (!activeTurns.TryGetValue(id, out var activeTurnId)) throw new InvalidOperationException("回复已经结束，请重新发送，或选择加入待阅。");
                var expected = Str(parameters, "expectedTurnId", activeTurnId);
                if (expected != activeTurnId) throw new InvalidOperationException("回复状态已变化，请刷新后重试。");
                clean["expectedTurnId"] = expected;
            }
            // TurnOptions copies the remaining turn options over, for turn/start only.
            if (method == "turn/start") TurnOptions.Apply(p, clean);
            // Client message ids over 128 characters are rejected, and a queued message without
            // one gets a new GUID.
            var messageId = Str(parameters, "clientUserMessageId");
            if (messageId.Length > 128) throw new InvalidOperationException("消息标识无效。");
            if (!string.IsNullOrEmpty(messageId)) clean["clientUserMessageId"] = messageId;
            else if (method == "thread/queue/add") clean["clientUserMessageId"] = Guid.NewGuid().ToString();
            p = clean;
        }
        if (method == "turn/interrupt")
        {
            // Interrupt targets the tracked active turn and first cancels any collaboration
            // running for it. The caller cannot name a different turn.
            var id = p["threadId"]?.GetValue<string>() ?? "";
            if (!activeTurns.TryGetValue(id, out var turn)) throw new InvalidOperationException("当前没有正在运行的回复。");
            collaboration.CancelTurn(turn);
            p = new JsonObject { ["threadId"] = id, ["turnId"] = turn };
        }
        JsonElement result;
        try { result = await codex.Call(method, p); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already has an active writer", StringComparison.OrdinalIgnoreCase))
        { throw new InvalidOperationException("此会话正由其他 Codex 进程使用。请在手机或 Connect 面板选择“复制导入”，再在副本中继续对话。"); }
        // The turn is recorded as active only if it is still in progress and not already finished.
        // This matters because turn/completed can arrive before this call returns, and that
        // completion must not be undone.
        if (method is "turn/start" or "thread/queue/start" && result.TryGetProperty("turn", out var started) &&
            Str(started, "status") == "inProgress" && !finishedTurns.ContainsKey(Str(started, "id")))
            activeTurns[p["threadId"]!.GetValue<string>()] = Str(started, "id");
        // Ties the new token to the thread Codex returned. If the result holds no thread, the
        // token is never mapped.
        if (questionContext != null && result.TryGetProperty("thread", out var opened))
            questionContexts[questionContext] = Str(opened, "id");
        // Any call that adds user input moves the thread up the activity order.
        if (method is "turn/start" or "turn/steer" or "thread/queue/add" or "thread/queue/start")
            await OrderChanged(conversationOrder.Touch(Str(parameters, "threadId")));
        if (method == "thread/delete")
        {
            // A deleted thread is unpinned in the order store, and the reply confirms the id.
            await OrderChanged(conversationOrder.Pin(Str(parameters, "threadId"), false));
            return new { ok = true, threadId = Str(parameters, "threadId") };
        }
        return result;
    }

    /// <summary>
    /// Answers requests that Codex sends to this agent. Phone tool calls are run directly. Command,
    /// file-change and phone-tool approvals, and user-input questions, are queued for a person.
    /// Permission requests get an empty grant for the turn, and anything else is declined.
    /// </summary>
    private async Task ServerRequest(JsonElement m)
    {
        var method = m.GetProperty("method").GetString();
        // The id is cloned so it stays valid apart from the message's JSON document during the
        // later awaits.
        var id = m.GetProperty("id").Clone();
        if (method == "item/tool/call")
        {
            var parameters = m.GetProperty("params");
            // Only phone_tool is run; any other dynamic tool gets a failed result.
            if (Str(parameters, "tool") != "phone_tool")
            {
                await codex.Reply(id, new { success = false, contentItems = new[] { new { type = "inputText", text = "Unsupported tool." } } });
                return;
            }
            try
            {
                var result = await PhoneTool(parameters.GetProperty("arguments"), Str(parameters, "threadId"));
                // Success comes from the phone's reply, and the whole reply text goes back as the
                // tool output. An exception becomes a failed result carrying its message.
                await ToolResult(id, result.TryGetProperty("success", out var success) && success.GetBoolean(), result.GetRawText());
            }
            catch (Exception ex) { await ToolResult(id, false, ex.Message); }
            return;
        }
        if (method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval" || ApprovalInbox.IsPhoneToolApproval(m))
        {
            // The prompt is shown locally, its expiry is scheduled without awaiting, and peers
            // receive it with its expiry time.
            var prompt = approvals.Add(m);
            emit("codex.approval", prompt);
            _ = ExpireApproval(prompt);
            if (bridge.Unlocked) await bridge.Broadcast(new
            {
                type = "codex.approval",
                requestId = prompt.RequestId,
                request = prompt.Request,
                expiresAt = prompt.ExpiresAt
            });
        }
        else if (method == "item/tool/requestUserInput")
        {
            try
            {
                // If the inbox refuses the question by throwing InvalidOperationException, Codex
                // is answered at once with no answers.
                var prompt = questions.Add(m);
                emit("codex.question", prompt);
                // Expiry runs in the background after 30 minutes.
                _ = ExpireQuestion(prompt, m.GetProperty("id").Clone());
                if (bridge.Unlocked) await bridge.Broadcast(new
                {
                    type = "codex.question",
                    requestId = prompt.RequestId,
                    parameters = prompt.Params,
                    expiresAt = prompt.ExpiresAt
                });
            }
            catch (InvalidOperationException) { await codex.Reply(id, new { answers = new { } }); }
        }
        else if (method == "item/permissions/requestApproval")
            await codex.Reply(id, new { permissions = new { }, scope = "turn" });
        else
            await codex.Reply(id, ApprovalInbox.ResponseFor(m, "decline"));
    }

    /// <summary>
    /// Sends a tool request to the single paired Android phone and waits up to three minutes for
    /// Remote to complete the matching call. With no Android pair the message above is thrown, and
    /// with more than one, SingleOrDefault throws. A timeout surfaces as TimeoutException. The
    /// pending entry is removed in every case.
    /// </summary>
    public async Task<JsonElement> PhoneTool(JsonElement arguments, string threadId = "")
    {
        bridge.RequireUnlocked();
        var phone = bridge.Pairs.SingleOrDefault(x => x.PeerPlatform == "android") ?? throw new InvalidOperationException("请绑定一台手机；同时绑定多台手机时请先解除多余绑定。");
        var requestId = Crypto.Id();
        // Continuations run asynchronously, so completing the result from Remote does not run the
        // rest of this method on Remote's thread.
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        phoneCalls[requestId] = (phone.PeerId, result);
        try
        {
            await bridge.Send(phone.PeerId, new { type = "tool.request", requestId, expiresAt = Crypto.Now + 180, threadId, arguments });
            return await result.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        finally { phoneCalls.TryRemove(requestId, out _); }
    }

    private Task ToolResult(JsonElement id, bool success, string text) =>
        codex.Reply(id, new { success, contentItems = new[] { new { type = "inputText", text } } });

    /// <summary>
    /// Resolve returns false for a prompt already handled elsewhere, so each request reports
    /// resolved only once.
    /// </summary>
    private async Task ResolveApprovals(IEnumerable<ApprovalPrompt> prompts, string reason)
    {
        foreach (var prompt in prompts)
        {
            if (!approvals.Resolve(prompt)) continue;
            await ApprovalResolved(prompt.RequestId, reason);
        }
    }

    private async Task ApprovalResolved(string requestId, string reason)
    {
        emit("codex.approval.resolved", new { requestId, reason });
        if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.approval.resolved", requestId, reason });
    }

    /// <summary>
    /// Sweeps out prompts past their expiry before the list is returned.
    /// </summary>
    private async Task ExpireApprovals()
    {
        foreach (var prompt in approvals.Expired())
            await ExpireApprovalNow(prompt);
    }

    /// <summary>
    /// Only the path that wins Resolve sends the decline.
    /// </summary>
    private async Task ExpireApprovalNow(ApprovalPrompt prompt)
    {
        if (!approvals.Resolve(prompt)) return;
        await DeclineExpiredApproval(prompt);
    }

    /// <summary>
    /// Declines on Codex's behalf. If the reply fails with an InvalidOperationException or
    /// IOException, the error is swallowed, and clients are told the prompt expired in either case.
    /// </summary>
    private async Task DeclineExpiredApproval(ApprovalPrompt prompt)
    {
        try { await codex.Reply(prompt.Request.GetProperty("id"), ApprovalInbox.ResponseFor(prompt.Request, "decline")); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { return; }
        finally { await ApprovalResolved(prompt.RequestId, "expired"); }
    }

    /// <summary>
    /// Sleeps until the prompt's expiry, treating the difference as seconds. An expiry already in
    /// the past gives zero delay.
    /// </summary>
    private async Task ExpireApproval(ApprovalPrompt prompt)
    {
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, prompt.ExpiresAt - approvals.Now)));
        await ExpireApprovalNow(prompt);
    }

    /// <summary>
    /// Puts a question from the phone MCP server or a collaboration into the question inbox as a
    /// synthetic request whose id starts with connect-ask-. It broadcasts the question and waits up
    /// to 30 minutes, or until cancelled, for AnswerQuestion or CancelMcpQuestions to complete it.
    /// The finally block removes the question from both stores and announces resolution, whether it
    /// was answered, timed out or cancelled.
    /// </summary>
    private async Task<JsonElement> AskQuestion(JsonElement p, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        bridge.RequireUnlocked();
        if (!questionContexts.TryGetValue(Str(p, "context"), out var threadId))
            throw new InvalidOperationException("此问答会话已失效，请重新打开会话。");
        var turnId = activeTurns.GetValueOrDefault(threadId) ?? "";
        var request = JsonSerializer.SerializeToElement(new
        {
            id = "connect-ask-" + Crypto.Id(),
            @params = new { threadId, turnId, itemId = "", mcp = true, questions = p.GetProperty("questions") }
        });
        var prompt = questions.Add(request);
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        mcpQuestions[prompt.RequestId] = new(threadId, turnId, result);
        try
        {
            emit("codex.question", prompt);
            await bridge.Broadcast(new
            {
                type = "codex.question", requestId = prompt.RequestId, parameters = prompt.Params, expiresAt = prompt.ExpiresAt
            });
            return await result.Task.WaitAsync(TimeSpan.FromMinutes(30), cancellation);
        }
        finally
        {
            mcpQuestions.TryRemove(prompt.RequestId, out _);
            questions.Resolve(prompt.RequestId);
            emit("codex.question.resolved", new { requestId = prompt.RequestId });
            if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.question.resolved", requestId = prompt.RequestId });
        }
    }

    /// <summary>
    /// Takes a snapshot with ToArray before removing entries. TryRemove makes sure only one path
    /// completes each question.
    /// </summary>
    private async Task CancelMcpQuestions(string thread, string turn)
    {
        foreach (var pending in mcpQuestions.Where(x => x.Value.Thread == thread && x.Value.Turn == turn).ToArray())
            if (mcpQuestions.TryRemove(pending.Key, out var question))
            {
                questions.Resolve(pending.Key);
                question.Done.TrySetResult(JsonSerializer.SerializeToElement(new { answers = new { } }));
                emit("codex.question.resolved", new { requestId = pending.Key });
                if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.question.resolved", requestId = pending.Key });
            }
    }

    /// <summary>
    /// Waits 30 minutes, and if no one has answered, Codex gets empty answers. An
    /// InvalidOperationException from the reply is ignored, and the resolution is still announced.
    /// </summary>
    private async Task ExpireQuestion(QuestionPrompt prompt, JsonElement id)
    {
        await Task.Delay(TimeSpan.FromMinutes(30));
        if (!questions.Resolve(prompt.RequestId)) return;
        try { await codex.Reply(id, new { answers = new { } }); }
        catch (InvalidOperationException) { }
        emit("codex.question.resolved", new { requestId = prompt.RequestId });
        if (bridge.Unlocked) await bridge.Broadcast(new { type = "codex.question.resolved", requestId = prompt.RequestId });
    }

    /// <summary>
    /// questions.Answer returns the original request id, the answer payload and the prompt, and
    /// cancel:true is passed to it as a flag. A question from AskQuestion completes its waiting
    /// task, while a Codex question is answered through codex.Reply.
    /// </summary>
    private async Task<object?> AnswerQuestion(JsonElement p)
    {
        bridge.RequireUnlocked();
        var key = Str(p, "requestId");
        var (request, result, prompt) = questions.Answer(key,
            p.TryGetProperty("answers", out var answers) ? answers : JsonSerializer.SerializeToElement(new { }),
            p.TryGetProperty("cancel", out var cancel) && cancel.ValueKind == JsonValueKind.True);
        if (mcpQuestions.TryRemove(key, out var mcp)) mcp.Done.TrySetResult(result);
        else
        {
            // A connect-ask- id with no waiting entry belongs to an AskQuestion call that has
            // already ended, so there is nothing to reply to.
            if (request.ValueKind == JsonValueKind.String && request.GetString()!.StartsWith("connect-ask-", StringComparison.Ordinal))
                throw new InvalidOperationException("此问题所属的对话已结束。");
            await codex.Reply(request, result);
        }
        emit("codex.question.resolved", new { requestId = key });
        await bridge.Broadcast(new { type = "codex.question.resolved", requestId = key });
        return new { ok = true };
    }

    /// <summary>
    /// Only accept or decline are allowed. A request no longer pending reports expired, and one
    /// past its expiry is declined and reported expired. Otherwise the decision goes to Codex; if
    /// that reply fails, the caller is still told ok with expired set. Clients always see the
    /// prompt resolved.
    /// </summary>
    private async Task<object?> Approve(string requestId, string decision)
    {
        bridge.RequireUnlocked();
        if (decision is not ("accept" or "decline")) throw new InvalidOperationException("批准选项无效。");
        if (!approvals.Resolve(requestId, out var prompt) || prompt is null)
        {
            await ApprovalResolved(requestId, "expired");
            return new { ok = true, expired = true, reason = "expired" };
        }
        if (prompt.ExpiresAt <= approvals.Now)
        {
            await DeclineExpiredApproval(prompt);
            return new { ok = true, expired = true, reason = "expired" };
        }
        object? result;
        try
        {
            await codex.Reply(prompt.Request.GetProperty("id"), ApprovalInbox.ResponseFor(prompt.Request, decision));
            result = new { ok = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { result = new { ok = true, expired = true }; }
        finally { await ApprovalResolved(requestId, "answered"); }
        return result;
    }

    /// <summary>
    /// Handles messages from a paired peer. RemoteControl consumes its own messages first,
    /// tool.result completes a phone call, and rpc.request runs an allowed method through Handle
    /// and sends back rpc.result. Other message types are ignored.
    /// </summary>
    private async Task Remote(JsonElement m, PairView peer)
    {
        if (remoteControl.Accept(m, peer)) return;
        var type = Str(m, "type");
        if (type == "tool.result")
        {
            var callId = Str(m, "requestId");
            // The result counts only if it comes from the device the call was sent to; unknown or
            // mismatched ids are dropped.
            if (phoneCalls.TryGetValue(callId, out var call) && call.DeviceId == peer.PeerId) call.Result.TrySetResult(m.Clone());
            return;
        }
        if (type != "rpc.request") return;
        var requestId = Str(m, "requestId");
        try
        {
            // Pairs are reloaded on each request, so a removed pairing takes effect at once. This
            // device must be a host, and the sender must match a current pair by both pair id and
            // peer id.
            await bridge.RefreshPairs();
            if (state.Settings.DeviceRole != "host" || !bridge.Pairs.Any(x => x.Id == peer.Id && x.PeerId == peer.PeerId)) throw new InvalidOperationException("此设备未获被控端授权。");
            var method = Str(m, "method");
            // The allowlist of methods a controller may run here. Account, pairing, lock and
            // configuration methods are not on it.
            if (method is not ("codex.rpc" or "approval.list" or "question.list" or "usage.current" or "guidance.read" or "guidance.save"
                or "approval.reply" or "question.reply"
                or "files.list" or "files.read" or "files.write" or "attachments.read" or "collaboration.read" or "collaboration.save"
                or "antigravity.models" or "antigravity.chat.send" or "antigravity.chat.read" or "antigravity.chat.cancel")) throw new InvalidOperationException("控制端不允许调用此方法。");
            var parameters = m.GetProperty("params");
            var operation = method == "codex.rpc" ? Str(parameters, "method") : method;
            // The operation name is the Codex method for codex.rpc and the method itself
            // otherwise. It is recorded as processing and then as accepted.
            Interlocked.Increment(ref remoteCount);
            Volatile.Write(ref lastRemote, new(Crypto.Now, operation, "processing"));
            var result = await Handle(method, parameters);
            Volatile.Write(ref lastRemote, new(Crypto.Now, operation, "accepted"));
            // Thread opens and turn starts from a controller are echoed to the local UI with the
            // thread id, title, preview and turn id, plus the text field of the params for
            // turn/start.
            if (method == "codex.rpc" && operation is "thread/start" or "thread/resume" or "thread/fork" or "turn/start")
            {
                var response = JsonSerializer.SerializeToElement(result, Json);
                var p = parameters.TryGetProperty("params", out var value) ? value : JsonSerializer.SerializeToElement(new { });
                var threadId = Str(p, "threadId");
                var title = "";
                var preview = "";
                if (response.TryGetProperty("thread", out var thread))
                {
                    // The thread object in the result takes precedence over the requested id.
                    threadId = Str(thread, "id", threadId);
                    title = Str(thread, "name");
                    preview = Str(thread, "preview");
                }
                var turnId = response.TryGetProperty("turn", out var turn) ? Str(turn, "id") : "";
                emit("conversation.remote", new
                {
                    operation,
                    threadId,
                    title,
                    preview,
                    turnId,
                    text = operation == "turn/start" ? Str(p, "text") : ""
                });
            }
            await bridge.Send(peer.PeerId, new { type = "rpc.result", requestId, result });
        }
        catch (Exception ex)
        {
            // The last recorded call is marked failed, and the error message goes back to the
            // peer. If nothing has been recorded yet, only the message is sent.
            var previous = Volatile.Read(ref lastRemote);
            if (previous is not null) Volatile.Write(ref lastRemote, previous with { Outcome = "failed" });
            await bridge.Send(peer.PeerId, new { type = "rpc.result", requestId, error = ex.Message });
        }
    }

    /// <summary>
    /// Resolves a relative path inside the workspace or throws. A colon, a NUL or a rooted path is
    /// refused outright. The combined full path must be the root or start with the root plus a
    /// separator, so with root C:\w both C:\w2\x and ..\x fail. Then the root and every existing
    /// component between the target and the root must not be a reparse point.
    /// </summary>
    private string PathInWorkspace(string relative)
    {
        if (relative.Contains(':') || relative.Contains('\0') || Path.IsPathRooted(relative)) throw new InvalidOperationException("需要项目内相对路径。");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.Settings.Workspace));
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("路径超出工作目录。");
        // File.GetAttributes throws when the workspace root does not exist.
        if (File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("工作目录不能是链接。");
        // Walks up one parent at a time from the target to the root, skipping components that do
        // not exist yet.
        for (var cursor = full; cursor != root; cursor = Path.GetDirectoryName(cursor)!)
            if (File.Exists(cursor) || Directory.Exists(cursor))
            {
                if (File.GetAttributes(cursor).HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidOperationException("不允许通过链接访问目录外文件。");
            }
        return full;
    }
    /// <summary>
    /// Lists up to 1000 entries of a workspace directory, leaving out reparse points. Directories
    /// report size 0.
    /// </summary>
    private object ListDirectory(string relative)
    {
        var full = PathInWorkspace(relative);
        return new
        {
            path = relative,
            entries = new DirectoryInfo(full).EnumerateFileSystemInfos()
                .Where(x => !x.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .Take(1000)
                .Select(x => new
                {
                    name = x.Name,
                    directory = x is DirectoryInfo,
                    size = x is FileInfo f ? f.Length : 0,
                    modified = x.LastWriteTimeUtc
                })
                .ToArray()
        };
    }

    private string GuidancePath => Path.Combine(state.DirectoryPath, "general-guidance.txt");
    /// <summary>
    /// A missing file means no guidance.
    /// </summary>
    private string ReadGuidance() => File.Exists(GuidancePath) ? File.ReadAllText(GuidancePath) : "";
    /// <summary>
    /// Trims the guidance and limits it to 12000 characters with no NUL. It writes the text to a
    /// uniquely named temporary file and moves that over the old file. If the write or move throws,
    /// finally deletes the leftover temporary file.
    /// </summary>
    private object SaveGuidance(JsonElement parameters)
    {
        var text = Str(parameters, "text").Trim();
        if (text.Length > 12_000 || text.Contains('\0')) throw new InvalidOperationException("Guidance must be at most 12000 characters.");
        var path = GuidancePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(path, text);
            File.Move(path, GuidancePath, overwrite: true);
        }
        finally { if (File.Exists(path)) File.Delete(path); }
        return new { text };
    }

    /// <summary>
    /// Returns a stored image attachment as base64. The id must be 64 lowercase hex digits plus
    /// png, jpg, gif or webp, and the file's SHA-256 must equal those digits, so the name also
    /// serves as a content check.
    /// </summary>
    private async Task<object?> ReadSentImage(string id)
    {
        var match = System.Text.RegularExpressions.Regex.Match(id, @"\A([0-9a-f]{64})\.(png|jpg|gif|webp)\z");
        if (!match.Success) throw new InvalidOperationException("Invalid attachment ID.");
        var directory = Path.Combine(state.DirectoryPath, "attachments");
        var path = Path.Combine(directory, id);
        // Neither the attachments folder nor the file may be a reparse point.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Invalid attachment path.");
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files above ChatInput.MaxFile are refused before the whole file is read
        // into memory.
        if (source.Length is <= 0 or > ChatInput.MaxFile) throw new InvalidOperationException("Invalid attachment size.");
        var bytes = new byte[(int)source.Length];
        await source.ReadExactlyAsync(bytes);
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != match.Groups[1].Value)
            throw new InvalidOperationException("Attachment verification failed.");
        return new { dataBase64 = Convert.ToBase64String(bytes) };
    }
    /// <summary>
    /// Reads one chunk of up to 128 KiB from a workspace file, along with the whole file's size and
    /// SHA-256. For example, a 300000-byte file read at offset 262144 returns 37856 bytes and
    /// nextOffset 300000. An offset equal to the size returns nothing and the same offset.
    /// </summary>
    private async Task<object?> ReadFile(string relative, long offset)
    {
        var full = PathInWorkspace(relative);
        await using var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (offset < 0 || offset > source.Length) throw new InvalidOperationException("文件偏移无效。");
        // The hash reads the stream to its end, so the position is reset to the offset afterwards.
        // It covers the entire file regardless of offset, which gives the caller the value
        // WriteFile expects.
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(source));
        source.Position = offset;
        var bytes = new byte[(int)Math.Min(128L * 1024, source.Length - offset)];
        var read = await source.ReadAsync(bytes);
        return new { path = relative, offset, size = source.Length, sha256 = hash, dataBase64 = Convert.ToBase64String(bytes, 0, read), nextOffset = offset + read };
    }
    /// <summary>
    /// Replaces an existing workspace file with new content of at most 128 KiB, but only if the
    /// file's current SHA-256 matches the caller's expected value, so an edit based on an old read
    /// fails. Writes go to a temporary file beside the target, and File.Replace swaps it in,
    /// keeping the old content as a backup whose name is returned.
    /// </summary>
    private async Task<object?> WriteFile(string relative, string contentBase64, string expectedSha256)
    {
        // 174764 is the base64 length for 128 KiB: 131072 bytes round up to 43691 groups of three,
        // times four characters. Longer strings are refused before decoding.
        if (contentBase64.Length > 174_764) throw new InvalidOperationException("单次编辑上限 128 KiB。");
        var bytes = Convert.FromBase64String(contentBase64);
        // A 174764-character string without padding decodes to 131073 bytes, one more than the
        // limit, so the decoded length is checked as well.
        if (bytes.Length > 128 * 1024) throw new InvalidOperationException("单次编辑上限 128 KiB。");
        await filesGate.WaitAsync();
        string? temp = null;
        try
        {
            var full = PathInWorkspace(relative);
            // Only existing files can be edited; creating new ones is refused.
            if (!File.Exists(full)) throw new InvalidOperationException("仅可编辑现有文件，请先读取。");
            await using (var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(source));
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件已变化，请重新读取后再编辑。");
            }
            temp = full + ".talritor-" + Crypto.Id() + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes);
            var backup = full + ".talritor-backup-" + Crypto.Id();
            // The path checks run again just before the replace, so a link that appeared after the
            // first check makes the call throw.
            PathInWorkspace(relative);
            // After a successful replace the temporary file no longer exists, so temp is cleared
            // to keep finally from deleting anything.
            File.Replace(temp, full, backup);
            temp = null;
            return new { path = relative, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), backup = Path.GetFileName(backup) };
        }
        finally
        {
            // On any failure the temporary file is deleted, and the gate is released in every
            // case.
            if (temp != null) File.Delete(temp);
            filesGate.Release();
        }
    }
}
