// Part of the Codex app-server stand-in: threads kept as one JSON file each under $CODEX_HOME/threads,
// with a writer lock file per thread held by the process that has the thread loaded.
using System.Text.Json.Nodes;

namespace CodexStandIn;

sealed partial class Server
{
    sealed record Loaded(JsonObject Thread, FileStream Writer);
    readonly object gate = new();
    readonly Dictionary<string, Loaded> loaded = new(StringComparer.Ordinal);
    string ThreadsDir => Path.Combine(Home, "threads");

    static string Id(JsonObject p, string name = "threadId")
    {
        var id = Str(p, name);
        if (!Guid.TryParseExact(id, "D", out _)) throw new RpcException("invalid thread id: " + id);
        return id;
    }

    string[] LoadedIds() { lock (gate) return [.. loaded.Keys]; }

    JsonObject? ReadFile(string id)
    {
        var path = Path.Combine(ThreadsDir, id + ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : null;
    }

    JsonObject Get(string id)
    {
        lock (gate) return loaded.TryGetValue(id, out var l) ? l.Thread : ReadFile(id) ?? throw new RpcException("thread not found: " + id);
    }

    /// <summary>
    /// Thread state is kept in this stub's own JSON file under threads, while the real app-server
    /// reads threads back from their rollout files under sessions.
    /// </summary>
    void Save(JsonObject thread)
    {
        Directory.CreateDirectory(ThreadsDir);
        var path = Path.Combine(ThreadsDir, Str(thread, "id") + ".json");
        File.WriteAllText(path + ".tmp", thread.ToJsonString(Json));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>Only one process writes a thread: the lock file is held open exclusively while it is loaded.</summary>
    FileStream TakeWriter(string id)
    {
        Directory.CreateDirectory(ThreadsDir);
        try { return new FileStream(Path.Combine(ThreadsDir, id + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new RpcException($"thread {id} already has an active writer"); }
    }

    JsonObject Load(string id)
    {
        lock (gate)
        {
            if (loaded.TryGetValue(id, out var l)) return l.Thread;
            var writer = TakeWriter(id);
            var thread = ReadFile(id);
            if (thread is null) { writer.Dispose(); throw new RpcException("thread not found: " + id); }
            loaded[id] = new(thread, writer);
            return thread;
        }
    }

    void Unload(string id)
    {
        lock (gate) if (loaded.Remove(id, out var l)) l.Writer.Dispose();
    }

    /// <summary>Changes a thread as its writer: loaded here, or under the writer lock for the change only.</summary>
    JsonObject Change(string id, Action<JsonObject> change)
    {
        lock (gate)
        {
            if (loaded.TryGetValue(id, out var l)) { change(l.Thread); Save(l.Thread); return l.Thread; }
            using var writer = TakeWriter(id);
            var thread = ReadFile(id) ?? throw new RpcException("thread not found: " + id);
            change(thread);
            Save(thread);
            return thread;
        }
    }

    JsonObject View(JsonObject t, bool turns = false)
    {
        var id = Str(t, "id");
        var view = new JsonObject();
        lock (gate)
        {
            foreach (var name in new[] { "id", "name", "preview", "cwd", "createdAt", "updatedAt", "recencyAt", "archived", "modelProvider", "model", "path", "forkedFromId" })
                view[name] = t[name]?.DeepClone();
            view["status"] = new JsonObject { ["type"] = !loaded.ContainsKey(id) ? "notLoaded" : running.ContainsKey(id) ? "active" : "idle" };
            if (turns) view["turns"] = t["turns"]!.DeepClone();
        }
        return view;
    }

    void Apply(JsonObject t, JsonObject p)
    {
        foreach (var name in new[] { "model", "cwd", "approvalPolicy", "sandbox", "config", "developerInstructions" })
            if (p[name] is not null) t[name] = p[name]!.DeepClone();
    }

    JsonObject Opened(JsonObject t, bool turns) => new()
    {
        ["thread"] = View(t, turns), ["model"] = t["model"]?.DeepClone(), ["modelProvider"] = "openai", ["cwd"] = t["cwd"]?.DeepClone(),
        ["approvalPolicy"] = t["approvalPolicy"]?.DeepClone(), ["sandbox"] = t["sandbox"]?.DeepClone(), ["reasoningEffort"] = t["effort"]?.DeepClone()
    };

    JsonObject NewThread(JsonObject p, JsonObject? source)
    {
        var id = Guid.NewGuid().ToString();
        var now = Now;
        var t = new JsonObject
        {
            ["id"] = id, ["name"] = source?["name"]?.DeepClone(), ["preview"] = source?["preview"]?.DeepClone() ?? "",
            ["cwd"] = source?["cwd"]?.DeepClone() ?? Environment.CurrentDirectory, ["createdAt"] = now, ["updatedAt"] = now, ["recencyAt"] = now,
            ["archived"] = false, ["modelProvider"] = "openai", ["model"] = source?["model"]?.DeepClone() ?? Models[0].Id,
            ["path"] = Path.Combine(Home, "sessions", DateTime.UtcNow.ToString("yyyy/MM/dd"), "rollout-" + id + ".jsonl"),
            ["forkedFromId"] = source?["id"]?.DeepClone(), ["turns"] = source?["turns"]?.DeepClone() ?? new JsonArray(), ["queue"] = new JsonArray()
        };
        Apply(t, p);
        Rollout(t, "session_meta", new JsonObject
        {
            ["id"] = id, ["timestamp"] = Stamp(), ["cwd"] = t["cwd"]!.DeepClone(), ["originator"] = Client, ["cli_version"] = "0.1.0",
            ["instructions"] = t["developerInstructions"]?.DeepClone(), ["model_provider"] = "openai", ["forked_from_id"] = source?["id"]?.DeepClone()
        });
        lock (gate)
        {
            Save(t);
            loaded[id] = new(t, TakeWriter(id));
        }
        Notify("thread/started", new JsonObject { ["thread"] = View(t) });
        return t;
    }

    JsonObject StartThread(JsonObject p) => Opened(NewThread(p, null), false);

    JsonObject ForkThread(JsonObject p)
    {
        JsonObject source;
        lock (gate) source = Get(Id(p)).DeepClone().AsObject();
        return Opened(NewThread(p, source), p["excludeTurns"]?.GetValue<bool>() != true);
    }

    JsonObject ResumeThread(JsonObject p)
    {
        var t = Load(Id(p));
        lock (gate) { Apply(t, p); Save(t); }
        return Opened(t, p["excludeTurns"]?.GetValue<bool>() != true);
    }

    JsonObject ReadThread(JsonObject p) => new() { ["thread"] = View(Get(Id(p)), p["includeTurns"]?.GetValue<bool>() == true) };

    JsonObject[] AllThreads()
    {
        if (!Directory.Exists(ThreadsDir)) return [];
        return [.. Directory.EnumerateFiles(ThreadsDir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
            .Select(id => { lock (gate) return loaded.TryGetValue(id, out var l) ? l.Thread : ReadFile(id); }).OfType<JsonObject>()];
    }

    static JsonObject Page(IEnumerable<JsonNode> rows, JsonObject p)
    {
        var all = rows.ToArray();
        var start = int.TryParse(Str(p, "cursor"), out var c) ? Math.Clamp(c, 0, all.Length) : 0;
        var limit = p["limit"] is JsonValue l && l.TryGetValue<int>(out var n) && n > 0 ? Math.Min(n, 200) : 25;
        var end = Math.Min(all.Length, start + limit);
        return new JsonObject
        {
            ["data"] = new JsonArray([.. all[start..end].Select(x => x.DeepClone())]),
            ["nextCursor"] = end < all.Length ? end.ToString() : null
        };
    }

    JsonObject ListThreads(JsonObject p)
    {
        var archived = p["archived"]?.GetValue<bool>() == true;
        var providers = p["modelProviders"] is JsonArray a ? a.Select(x => x?.GetValue<string>()).ToHashSet() : [];
        var key = Str(p, "sortKey") switch { "created_at" => "createdAt", "updated_at" => "updatedAt", _ => "recencyAt" };
        var rows = AllThreads().Where(t => t["archived"]!.GetValue<bool>() == archived)
            .Where(t => providers.Count == 0 || providers.Contains(Str(t, "modelProvider")))
            .Where(t => Str(p, "cwd") is not { Length: > 0 } cwd || Str(t, "cwd") == cwd)
            .OrderBy(t => t[key]!.GetValue<long>()).ThenBy(t => Str(t, "id"), StringComparer.Ordinal).Select(t => (JsonNode)View(t));
        lock (gate) return Page(Str(p, "sortDirection") == "asc" ? rows : rows.Reverse(), p);
    }

    JsonObject ListTurns(JsonObject p)
    {
        var turns = Get(Id(p))["turns"]!.AsArray().Select(x => x!);
        lock (gate) return Page(Str(p, "sortDirection") == "asc" ? turns : turns.Reverse(), p);
    }

    JsonObject ListItems(JsonObject p)
    {
        var turn = Str(p, "turnId");
        lock (gate) return Page(Get(Id(p))["turns"]!.AsArray().Where(x => turn == "" || Str(x, "id") == turn).SelectMany(x => x!["items"]!.AsArray().Select(i => i!)), p);
    }

    void RequireIdle(string id)
    {
        lock (gate) if (running.ContainsKey(id)) throw new RpcException("thread " + id + " has a turn in progress");
    }

    JsonObject SetName(JsonObject p)
    {
        var id = Id(p);
        var name = Str(p, "name").Trim();
        if (name.Length == 0) throw new RpcException("name must not be empty");
        Change(id, t => { t["name"] = name; t["updatedAt"] = Now; });
        Notify("thread/name/updated", new JsonObject { ["threadId"] = id, ["threadName"] = name });
        return [];
    }

    JsonObject Archive(JsonObject p, bool archived)
    {
        var id = Id(p);
        RequireIdle(id);
        Change(id, t => { t["archived"] = archived; t["updatedAt"] = Now; });
        if (archived) Unload(id);
        Notify(archived ? "thread/archived" : "thread/unarchived", new JsonObject { ["threadId"] = id });
        return [];
    }

    JsonObject DeleteThread(JsonObject p)
    {
        var id = Id(p);
        RequireIdle(id);
        lock (gate)
        {
            var thread = Get(id);
            Unload(id);
            using (TakeWriter(id))
            {
                File.Delete(Path.Combine(ThreadsDir, id + ".json"));
                File.Delete(Str(thread, "path"));
            }
            File.Delete(Path.Combine(ThreadsDir, id + ".lock"));
        }
        return [];
    }

    JsonObject QueueAdd(JsonObject p)
    {
        var t = Load(Id(p));
        var message = new JsonObject
        {
            ["id"] = Str(p, "clientUserMessageId") is { Length: > 0 } m ? m : Guid.NewGuid().ToString(),
            ["input"] = p["input"]?.DeepClone() ?? new JsonArray(), ["createdAt"] = Now
        };
        lock (gate)
        {
            if (t["queue"]!.AsArray().Any(x => Str(x, "id") == Str(message, "id"))) throw new RpcException("message already queued: " + Str(message, "id"));
            t["queue"]!.AsArray().Add(message);
            Save(t);
        }
        return new JsonObject { ["message"] = message.DeepClone() };
    }

    JsonObject QueueList(JsonObject p) { lock (gate) return new() { ["data"] = Get(Id(p))["queue"]!.DeepClone() }; }

    JsonObject TakeQueued(JsonObject t, string messageId)
    {
        lock (gate)
        {
            var queue = t["queue"]!.AsArray();
            var message = queue.FirstOrDefault(x => messageId == "" || Str(x, "id") == messageId) ?? throw new RpcException("queued message not found: " + messageId);
            queue.Remove(message);
            Save(t);
            return message.AsObject();
        }
    }

    JsonObject QueueDelete(JsonObject p)
    {
        var id = Str(p, "messageId");
        if (id == "") throw new RpcException("messageId is required");
        TakeQueued(Load(Id(p)), id);
        return new JsonObject { ["deleted"] = true };
    }

    JsonObject QueueStart(JsonObject p)
    {
        var t = Load(Id(p));
        RequireIdle(Str(t, "id"));
        var message = TakeQueued(t, Str(p, "messageId"));
        return new JsonObject { ["turn"] = Begin(t, message["input"]!.AsArray(), new JsonObject()) };
    }

    void StopAll()
    {
        lock (gate)
        {
            foreach (var run in running.Values) run.Cancel.Cancel();
            foreach (var l in loaded.Values) l.Writer.Dispose();
            loaded.Clear();
        }
        StopLogin();
    }
}
