// Part of the Codex app-server stand-in: turns. Each line of a turn's text is one step; these
// directives ask the client something, anything else gets the reply "echo: <line>":
//   run: <command>              item/commandExecution/requestApproval, then /bin/sh -c in the thread's cwd
//   edit: <path> <content>      item/fileChange/requestApproval, then writes <content> (\n = newline) to cwd/<path>
//   ask: <question>[|opt|opt]   item/tool/requestUserInput with question q1 (options Yes/No unless given)
//   phone: <json arguments>     item/tool/call phone_tool with those arguments
//   mcp <tool>: <json>          tools/call on the thread's talritor_phone MCP server (phone_tool asks
//                               mcpServer/elicitation/request first)
//   wait: <seconds>             the turn stays in progress that long (turn/steer adds lines, turn/interrupt stops it)
// A turn without directives completes before the reply to turn/start (or thread/queue/start) is sent.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CodexStandIn;

sealed partial class Server
{
    sealed record TurnRun(JsonObject Thread, JsonObject Turn, CancellationTokenSource Cancel, ConcurrentQueue<JsonArray> Steers, JsonArray Input);
    readonly Dictionary<string, TurnRun> running = new(StringComparer.Ordinal);
    Action? afterReply;
    static readonly Regex Directive = new(@"^(run|edit|ask|phone|wait|mcp ([\w-]+)):\s*(.*)$", RegexOptions.Singleline);

    JsonObject StartTurn(JsonObject p)
    {
        var t = Load(Id(p));
        RequireIdle(Str(t, "id"));
        if (p["input"] is not JsonArray { Count: > 0 } input) throw new RpcException("input must not be empty");
        return new JsonObject { ["turn"] = Begin(t, input, p) };
    }

    /// <summary>Records a new turn in progress; it runs once the reply to the request that started it is out.</summary>
    JsonObject Begin(JsonObject t, JsonArray input, JsonObject p, bool now = false)
    {
        TurnRun run;
        lock (gate)
        {
            if (Str(p, "model") is { Length: > 0 } model) t["model"] = model;
            if (Str(p, "effort") is { Length: > 0 } effort) t["effort"] = effort;
            var turn = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["status"] = "inProgress", ["items"] = new JsonArray(), ["model"] = t["model"]?.DeepClone(),
                ["effort"] = t["effort"]?.DeepClone(), ["startedAt"] = Now, ["completedAt"] = null, ["error"] = null
            };
            if (Str(t, "preview") == "") t["preview"] = string.Join(" ", Lines(input)) is var s && s.Length > 200 ? s[..200] : s;
            t["recencyAt"] = Now;
            t["updatedAt"] = Now;
            t["turns"]!.AsArray().Add(turn);
            Save(t);
            run = new(t, turn, new CancellationTokenSource(), new(), input);
            running[Str(t, "id")] = run;
        }
        var reply = run.Turn.DeepClone().AsObject();
        // A turn of plain lines needs neither the client nor time: like any quick turn it has
        // completed before the reply that started it goes out.
        if (now) _ = Task.Run(() => RunTurn(run));
        else if (!Lines(input).Any(l => Directive.IsMatch(l.Trim()))) RunTurn(run).GetAwaiter().GetResult();
        else afterReply += () => _ = Task.Run(() => RunTurn(run));
        return reply;
    }

    JsonObject Steer(JsonObject p)
    {
        var id = Id(p);
        lock (gate)
        {
            if (!running.TryGetValue(id, out var run)) throw new RpcException("no active turn to steer on thread " + id);
            if (Str(p, "expectedTurnId") is { Length: > 0 } expected && expected != Str(run.Turn, "id"))
                throw new RpcException($"expected turn {expected} but the active turn is {Str(run.Turn, "id")}");
            if (p["input"] is not JsonArray { Count: > 0 } input) throw new RpcException("input must not be empty");
            run.Steers.Enqueue((JsonArray)input.DeepClone());
            return new JsonObject { ["turnId"] = Str(run.Turn, "id") };
        }
    }

    JsonObject Interrupt(JsonObject p)
    {
        var id = Id(p);
        lock (gate)
        {
            if (!running.TryGetValue(id, out var run) || (Str(p, "turnId") is { Length: > 0 } turn && turn != Str(run.Turn, "id")))
                throw new RpcException("no active turn to interrupt on thread " + id);
            run.Cancel.Cancel();
        }
        return [];
    }

    static IEnumerable<string> Lines(JsonArray input) => input.SelectMany(x => Str(x, "type") switch
    {
        "text" => Str(x, "text").Split('\n').Select(l => l.TrimEnd('\r')),
        "localImage" or "image" => ["image " + (Str(x, "path") is { Length: > 0 } path ? path : Str(x, "url"))],
        _ => Array.Empty<string>()
    });

    static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>Appends one line to the thread's rollout file under $CODEX_HOME/sessions.</summary>
    static void Rollout(JsonObject t, string type, JsonObject payload)
    {
        var path = Str(t, "path");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, new JsonObject { ["timestamp"] = Stamp(), ["type"] = type, ["payload"] = payload }.ToJsonString(Json) + "\n");
    }

    JsonObject Scope(TurnRun run) => new() { ["threadId"] = Str(run.Thread, "id"), ["turnId"] = Str(run.Turn, "id") };

    void Item(TurnRun run, JsonObject item, bool completed)
    {
        var p = Scope(run);
        p["item"] = item.DeepClone();
        if (completed) lock (gate) run.Turn["items"]!.AsArray().Add(item.DeepClone());
        Notify(completed ? "item/completed" : "item/started", p);
    }

    void UserMessage(TurnRun run, JsonArray input)
    {
        var item = new JsonObject { ["type"] = "userMessage", ["id"] = Guid.NewGuid().ToString(), ["content"] = input.DeepClone() };
        Item(run, item, false);
        Item(run, item, true);
        Rollout(run.Thread, "event_msg", new JsonObject { ["type"] = "user_message", ["message"] = string.Join("\n", Lines(input)) });
    }

    async Task RunTurn(TurnRun run)
    {
        var t = run.Thread;
        var started = Stopwatch.StartNew();
        Notify("turn/started", new JsonObject { ["threadId"] = Str(t, "id"), ["turn"] = run.Turn.DeepClone() });
        Rollout(t, "turn_context", new JsonObject
        {
            ["cwd"] = t["cwd"]?.DeepClone(), ["approval_policy"] = t["approvalPolicy"]?.DeepClone(), ["sandbox_policy"] = t["sandbox"]?.DeepClone(),
            ["model"] = run.Turn["model"]?.DeepClone(), ["effort"] = run.Turn["effort"]?.DeepClone(), ["summary"] = "auto"
        });
        UserMessage(run, run.Input);
        var lines = new Queue<string>(Lines(run.Input));
        var reply = new List<string>();
        var status = "completed";
        try
        {
            while (true)
            {
                while (run.Steers.TryDequeue(out var steer))
                {
                    UserMessage(run, steer);
                    foreach (var l in Lines(steer)) lines.Enqueue(l);
                }
                if (!lines.TryDequeue(out var line))
                {
                    // The turn ends only when no steer came in meanwhile; steering after this answers "no active turn".
                    lock (gate) if (run.Steers.IsEmpty) { running.Remove(Str(t, "id")); break; }
                    continue;
                }
                try { if (await Step(run, line.Trim()) is { } said) reply.Add(said); }
                catch (Exception ex) when (ex is RpcException or IOException or System.Text.Json.JsonException or InvalidOperationException or System.ComponentModel.Win32Exception)
                { reply.Add("error: " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { status = "interrupted"; }
        finally { lock (gate) running.Remove(Str(t, "id")); }
        var text = string.Join("\n", reply);
        if (text.Length > 0)
        {
            var item = new JsonObject { ["type"] = "agentMessage", ["id"] = Guid.NewGuid().ToString(), ["text"] = "" };
            Item(run, item, false);
            foreach (var chunk in Regex.Split(text, @"(?<=\n)"))
            {
                var delta = Scope(run);
                delta["itemId"] = item["id"]!.DeepClone();
                delta["delta"] = chunk;
                Notify("item/agentMessage/delta", delta);
            }
            item["text"] = text;
            Item(run, item, true);
            Rollout(t, "event_msg", new JsonObject { ["type"] = "agent_message", ["message"] = text });
        }
        var usage = Usage(run, text);
        Rollout(t, "event_msg", new JsonObject { ["type"] = "token_count", ["info"] = usage });
        var tokenUsage = Scope(run);
        tokenUsage["tokenUsage"] = new JsonObject { ["last"] = usage["last_token_usage"]!.DeepClone(), ["total"] = usage["total_token_usage"]!.DeepClone() };
        Notify("thread/tokenUsage/updated", tokenUsage);
        JsonObject? next = null;
        lock (gate)
        {
            run.Turn["status"] = status;
            run.Turn["completedAt"] = Now;
            t["recencyAt"] = Now;
            t["updatedAt"] = Now;
            Save(t);
            if (status == "completed" && loaded.ContainsKey(Str(t, "id")) && t["queue"]!.AsArray().Count > 0) next = TakeQueued(t, "");
        }
        Notify("turn/completed", new JsonObject { ["threadId"] = Str(t, "id"), ["turn"] = run.Turn.DeepClone() });
        Record(Str(run.Turn, "model"), usage["last_token_usage"]!["total_tokens"]!.GetValue<long>(), started.Elapsed.TotalSeconds);
        // A queued message starts once the turn before it has completed.
        if (next is not null) Begin(t, next["input"]!.AsArray(), new JsonObject(), true);
    }

    /// <summary>
    /// Counts one token per four UTF-8 bytes, rounded up, so "hello world" (11 bytes) gives (11 +
    /// 3) / 4 = 3. The real app-server reports the counts its model returned, not an estimate from
    /// the text.
    /// </summary>
    static long Tokens(string text) => (Encoding.UTF8.GetByteCount(text) + 3) / 4;

    /// <summary>Token counts derived from the text the model would see (instructions and history) and what it wrote.</summary>
    JsonObject Usage(TurnRun run, string reply)
    {
        var t = run.Thread;
        long before, current;
        lock (gate)
        {
            var turns = t["turns"]!.AsArray();
            var said = (JsonNode? turn) => string.Join("\n", turn!["items"]!.AsArray().Select(i => Str(i, "type") == "agentMessage" ? Str(i, "text")
                : i!["content"] is JsonArray c ? string.Join("\n", Lines(c)) : ""));
            before = Tokens(Str(t, "developerInstructions")) + turns.Where(x => x != run.Turn).Sum(x => Tokens(said(x)));
            current = Tokens(string.Join("\n", run.Turn["items"]!.AsArray().Where(i => Str(i, "type") == "userMessage").Select(i => string.Join("\n", Lines(i!["content"]!.AsArray())))));
        }
        var output = Tokens(reply);
        // Reasoning tokens are not measured here but scaled from the output count by effort. With
        // an output of 10, low gives 5, high 20, xhigh, max or ultra 40, none or minimal 0, and
        // any other or missing effort 10.
        var reasoning = Str(run.Turn, "effort") switch { "none" or "minimal" => 0, "low" => output / 2, "high" => output * 2, "xhigh" or "max" or "ultra" => output * 4, _ => output };
        var last = new JsonObject
        {
            ["input_tokens"] = before + current, ["cached_input_tokens"] = t["turns"]!.AsArray().Count > 1 ? before : 0,
            ["output_tokens"] = output, ["reasoning_output_tokens"] = reasoning, ["total_tokens"] = before + current + output
        };
        lock (gate)
        {
            var total = t["tokenTotals"] as JsonObject ?? new JsonObject();
            foreach (var (name, value) in last) total[name] = (total[name]?.GetValue<long>() ?? 0) + value!.GetValue<long>();
            t["tokenTotals"] = total;
            // The context window is reported as 272000 whatever the turn's model is, where the
            // real server reports the window of the model in use.
            return new JsonObject { ["total_token_usage"] = total.DeepClone(), ["last_token_usage"] = last, ["model_context_window"] = 272000 };
        }
    }

    async Task<string?> Step(TurnRun run, string line)
    {
        if (line.Length == 0) return null;
        var m = Directive.Match(line);
        if (!m.Success) return "echo: " + line;
        var rest = m.Groups[3].Value;
        var cancel = run.Cancel.Token;
        var cwd = Str(run.Thread, "cwd");
        var request = Scope(run);
        request["itemId"] = Guid.NewGuid().ToString();
        switch (m.Groups[1].Value)
        {
            case "wait":
                var seconds = Math.Clamp(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture), 0, 600);
                await Task.Delay(TimeSpan.FromSeconds(seconds), cancel);
                return $"waited {seconds} s";
            case "run":
            {
                var item = new JsonObject { ["type"] = "commandExecution", ["id"] = request["itemId"]!.DeepClone(), ["command"] = rest, ["cwd"] = cwd, ["status"] = "inProgress" };
                Item(run, item, false);
                request["command"] = rest;
                request["cwd"] = cwd;
                var decision = Str(await Request("item/commandExecution/requestApproval", request, cancel), "decision");
                if (decision is not ("accept" or "acceptForSession"))
                {
                    item["status"] = "declined";
                    Item(run, item, true);
                    return "command declined: " + rest;
                }
                var info = new ProcessStartInfo("/bin/sh") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add(rest);
                using var process = Process.Start(info)!;
                var stdout = process.StandardOutput.ReadToEndAsync(cancel);
                var stderr = process.StandardError.ReadToEndAsync(cancel);
                try { await process.WaitForExitAsync(cancel); }
                catch (OperationCanceledException) { process.Kill(true); throw; }
                var text = (await stdout + await stderr).TrimEnd();
                item["status"] = process.ExitCode == 0 ? "completed" : "failed";
                item["aggregatedOutput"] = text;
                item["exitCode"] = process.ExitCode;
                Item(run, item, true);
                return $"ran {rest} (exit {process.ExitCode}):\n{text}";
            }
            case "edit":
            {
                var space = rest.IndexOf(' ');
                var relative = space < 0 ? rest : rest[..space];
                var content = space < 0 ? "" : rest[(space + 1)..].Replace("\\n", "\n");
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd));
                var full = Path.GetFullPath(Path.Combine(root, relative));
                if (relative.Length == 0 || Path.IsPathRooted(relative) || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    return "edit refused: " + relative + " is not a path inside " + root;
                var changes = new JsonArray(new JsonObject { ["path"] = full, ["kind"] = File.Exists(full) ? "update" : "add", ["diff"] = content });
                var item = new JsonObject { ["type"] = "fileChange", ["id"] = request["itemId"]!.DeepClone(), ["changes"] = changes, ["status"] = "inProgress" };
                Item(run, item, false);
                request["reason"] = "write " + relative;
                request["changes"] = changes.DeepClone();
                var accepted = Str(await Request("item/fileChange/requestApproval", request, cancel), "decision") is "accept" or "acceptForSession";
                if (accepted)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    await File.WriteAllTextAsync(full, content + "\n", cancel);
                }
                item["status"] = accepted ? "completed" : "declined";
                Item(run, item, true);
                return accepted ? $"wrote {relative} ({Encoding.UTF8.GetByteCount(content) + 1} bytes)" : "file change declined: " + relative;
            }
            case "ask":
            {
                var parts = rest.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var options = parts.Length > 1 ? parts[1..] : ["Yes", "No"];
                request["questions"] = new JsonArray(new JsonObject
                {
                    ["id"] = "q1", ["header"] = "Question", ["question"] = parts.FirstOrDefault() ?? rest, ["isOther"] = true, ["isSecret"] = false,
                    ["options"] = new JsonArray([.. options.Select(o => (JsonNode)new JsonObject { ["label"] = o, ["description"] = "Answer " + o })])
                });
                var answers = (await Request("item/tool/requestUserInput", request, cancel))?["answers"]?["q1"]?["answers"] as JsonArray;
                return answers is { Count: > 0 } ? "answer: " + string.Join(", ", answers.Select(x => x?.GetValue<string>())) : "question skipped: " + parts.FirstOrDefault();
            }
            case "phone":
            {
                var arguments = JsonNode.Parse(rest) as JsonObject ?? throw new RpcException("phone: needs a JSON object");
                var item = new JsonObject { ["type"] = "dynamicToolCall", ["id"] = request["itemId"]!.DeepClone(), ["tool"] = "phone_tool", ["arguments"] = arguments.DeepClone(), ["status"] = "inProgress" };
                Item(run, item, false);
                request["callId"] = request["itemId"]!.DeepClone();
                request["tool"] = "phone_tool";
                request["arguments"] = arguments;
                var result = await Request("item/tool/call", request, cancel);
                var success = result?["success"]?.GetValue<bool>() == true;
                var text = string.Join("\n", (result?["contentItems"] as JsonArray ?? []).Select(x => Str(x, "text")));
                item["status"] = success ? "completed" : "failed";
                item["contentItems"] = result?["contentItems"]?.DeepClone();
                Item(run, item, true);
                return $"phone_tool {(success ? "succeeded" : "failed")}: {text}";
            }
            default:
                return await Mcp(run, m.Groups[2].Value, JsonNode.Parse(rest) as JsonObject ?? throw new RpcException("mcp: needs a JSON object"), request);
        }
    }
}
