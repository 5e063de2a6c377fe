/*
 * Manages per-conversation choices of collaborator models and a short list of model provider
 * profiles, both kept as JSON files in the state directory, and runs collaboration rounds during a
 * turn. Read lists live models from the built-in Antigravity profile and any saved profiles, and
 * remembers each listing for ten minutes. Save accepts a newly chosen model only if that recent
 * listing contains it. Run lists the selected providers again, asks the user through the ask
 * callback which model gets each work item, then sends the briefs concurrently. Per-turn state in
 * workByTurn holds cancellation, a round counter and Antigravity sessions until EndTurn removes
 * it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talritor.Bridge.Agent;

/// <summary>
/// stateDirectory serves two purposes: it holds the JSON files used here, and it is passed to the
/// Antigravity CLI wrapper.
/// </summary>
internal sealed class TextCollaboration(string stateDirectory) {
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The allowed job roles. Run rejects any job whose Role is not one of these keys, and the
    /// value becomes the header of the question shown for that job.
    /// </summary>
    static readonly Dictionary<string, string> Roles = new(StringComparer.Ordinal) {
        ["research"] = "调研与方案",
        ["frontend"] = "界面与前端",
        ["backend"] = "后端与数据",
        ["testing"] = "测试",
        ["review"] = "审阅",
        ["writing"] = "文档与文案"
    };


    /// <summary>
    /// Its Id contains '@', which the saved-profile Id pattern rejects, so no saved profile can
    /// equal it. Comparisons against it rely on record value equality.
    /// </summary>
    static readonly Profile LocalAntigravity = new("@antigravity", "Antigravity", null, null, null, null);
    string directory = stateDirectory;
    readonly AntigravityCli antigravity = new(stateDirectory);
    readonly object selectionLock = new();
    readonly object profileLock = new();
    readonly ConcurrentDictionary<string, TurnWork> workByTurn = new();
    /// <summary>
    /// Catalog snapshot per provider: an expiry ten minutes after listing, plus the listed model
    /// ids. The key is the profile record value, so editing any profile field yields a different
    /// key. SaveProfiles clears the map, and Read drops keys whose profiles are gone.
    /// </summary>
    readonly ConcurrentDictionary<Profile, (DateTimeOffset Expires, HashSet<string> Ids)> discovered = new();
    /// <summary>
    /// ProtectedKey is the Base64 of the DPAPI-protected API key. Within SaveProfiles it comes only
    /// from StoreKey or is copied from the previously saved profile.
    /// </summary>
    sealed record Profile(string Id, string? Preset, string? Protocol, string? Endpoint, string? KeyEnvironment, string? ModelsEndpoint, string? ProtectedKey = null);
    /// <summary>
    /// A non-empty ApiKey replaces the stored key and ClearApiKey drops it. With neither, the old
    /// key is kept, but only if the key scope is unchanged.
    /// </summary>
    sealed record ProfileEdit(string Id, string? Preset, string? Protocol, string? Endpoint, string? KeyEnvironment, string? ModelsEndpoint, string? ApiKey, bool ClearApiKey);
    sealed record Choice(string Id, string Model, string Name, Profile Provider);
    sealed record Discovery(string Provider, Choice[] Models, string? Error);
    sealed record Job(string Role, string Brief);
    sealed record Result(string Role, string Profile, object? Response, string? Error);
    /// <summary>
    /// One Antigravity conversation per model and role within a turn. Gate serialises calls so each
    /// Ask continues from the ConversationId returned by the previous one.
    /// </summary>
    sealed class Session {
        public string? ConversationId;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }
    /// <summary>
    /// Rounds counts the collaboration rounds started in this turn. Run increments it atomically
    /// and refuses a third round.
    /// </summary>
    sealed class TurnWork {
        public readonly CancellationTokenSource Cancellation = new();
        public readonly ConcurrentDictionary<(string Model, string Role), Session> Sessions = new();
        public int Rounds;
    }

    string SelectionPath => Path.Combine(directory, "collaboration-selections.json");
    string ProfilesPath => Path.Combine(directory, "model-profiles.json");
    /// <summary>
    /// Callers hold selectionLock. A missing file means no selections. Files over 128 KiB are
    /// refused before parsing, and a JSON null yields an empty map.
    /// </summary>
    Dictionary<string, string[]> ReadSelections() {
        if (!File.Exists(SelectionPath)) {
            return new Dictionary<string, string[]>(StringComparer.Ordinal);
        }
        using var stream = File.OpenRead(SelectionPath);
        if (stream.Length > 128 * 1024) {
            throw new InvalidOperationException("Collaboration selection file is too large.");
        }
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream, Json) ??
            new Dictionary<string, string[]>(StringComparer.Ordinal);
    }
    string[] Selection(string thread) {
        lock (selectionLock) {
            return ReadSelections().GetValueOrDefault(thread) ?? [];
        }
    }
    /// <summary>
    /// Runs under profileLock. SaveProfiles calls this while already holding that lock, which works
    /// because C# lock is reentrant for the same thread.
    /// </summary>
    Profile[] Profiles() {
        lock (profileLock) {
            if (!File.Exists(ProfilesPath)) {
                return [];
            }
            using var file = File.OpenRead(ProfilesPath);
            if (file.Length > 128 * 1024) {
                throw new InvalidOperationException("Model profile file is too large.");
            }
            return ValidateProfiles(
                JsonSerializer.Deserialize<Profile[]>(file, Json) ?? []
            );
        }
    }
    /// <summary>
    /// Antigravity is always offered first. Saved profiles are appended only when
    /// AgentBuild.Collaboration is true.
    /// </summary>
    Profile[] CollaborationProfiles() => [
        LocalAntigravity,
        .. AgentBuild.Collaboration ? Profiles() : []
    ];
    /// <summary>
    /// Rejects the whole set for any of these: more than 12 entries, a null entry, an Id that is
    /// not 1–48 letters, digits, underscores or hyphens, or a duplicate Id. \A and \z anchor the
    /// whole string, so a trailing newline fails.
    /// </summary>
    static Profile[] ValidateProfiles(Profile[] profiles) {
        if (profiles.Length > 12 || profiles.Any(p =>
                p is null || !Regex.IsMatch(p.Id ?? "", "\\A[a-zA-Z0-9_-]{1,48}\\z")) ||
            profiles.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != profiles.Length) {
            throw new InvalidOperationException("Invalid model profiles.");
        }
        return profiles;
    }
    /// <summary>
    /// Exposes profiles without their ProtectedKey; HasApiKey only says whether one is stored.
    /// </summary>
    internal object ReadProfiles() => new {
        Profiles = Profiles().Select(
            p => new { p.Id, p.Preset, p.Protocol, p.Endpoint, p.KeyEnvironment, p.ModelsEndpoint, HasApiKey = p.ProtectedKey is not null }),
        Presets = ModelGateway.ProviderPresets
    };
    /// <summary>
    /// SHA-256 of the identifying fields, used as DPAPI entropy. A stored key opens only while Id,
    /// Preset, Protocol, Endpoint and ModelsEndpoint stay the same. KeyEnvironment is left out, so
    /// it can change without affecting the key.
    /// </summary>
    static byte[] KeyScope(Profile p) => SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { p.Id, p.Preset, p.Protocol, p.Endpoint, p.ModelsEndpoint }, Json));
    /// <summary>
    /// Protects the key for the current Windows user under the profile's scope. The finally zeroes
    /// the UTF-8 copy even if protection throws.
    /// </summary>
    static string StoreKey(Profile p, string key) {
        var bytes = Encoding.UTF8.GetBytes(key);
        try {
            return Convert.ToBase64String(ProtectedData.Protect(
                bytes, KeyScope(p), DataProtectionScope.CurrentUser));
        } finally {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
    /// <summary>
    /// Reverses StoreKey. Unprotect throws if the profile's scope differs from the one used at
    /// storage time. The decrypted bytes are zeroed, but the returned string is not.
    /// </summary>
    static string? OpenKey(Profile p) {
        if (p.ProtectedKey is null) {
            return null;
        }
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(p.ProtectedKey), KeyScope(p), DataProtectionScope.CurrentUser);
        try {
            return Encoding.UTF8.GetString(bytes);
        } finally {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
    /// <summary>
    /// Replaces the whole profile list. The raw JSON is checked before deserializing: it must be an
    /// array of at most 12 items and at most 64 KiB of text.
    /// </summary>
    internal void SaveProfiles(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 12 ||
            value.GetRawText().Length > 64 * 1024) {
            throw new InvalidOperationException("Invalid model profiles.");
        }
        var edits = JsonSerializer.Deserialize<ProfileEdit[]>(value, Json) ?? [];
        if (edits.Any(e => e is null)) {
            throw new InvalidOperationException("Invalid model profiles.");
        }
        lock (profileLock) {
            // The previous profiles by Id decide whether a stored key can be carried over. Doing
            // this inside profileLock keeps a concurrent save from interleaving.
            var previous = Profiles().ToDictionary(p => p.Id, StringComparer.Ordinal);
            var profiles = ValidateProfiles(edits.Select(edit => {
                var profile = new Profile(edit.Id, edit.Preset, edit.Protocol, edit.Endpoint,
                    edit.KeyEnvironment, edit.ModelsEndpoint);
                // Supplying a new key and asking to clear at the same time is ambiguous, so it is
                // rejected.
                if (edit.ClearApiKey && !string.IsNullOrEmpty(edit.ApiKey)) {
                    throw new InvalidOperationException("Choose either replace or clear the saved API key.");
                }
                var apiKey = edit.ApiKey;
                if (!string.IsNullOrEmpty(apiKey)) {
                    // Keys may be at most 2048 characters, all printable ASCII without spaces
                    // (codes 33–126). For example, a key pasted with a trailing space (code 32)
                    // fails.
                    if (apiKey.Length > 2048 || apiKey.Any(c => c is < (char)33 or > (char)126)) {
                        throw new InvalidOperationException("API key contains invalid characters or is too long.");
                    }
                    profile = profile with { ProtectedKey = StoreKey(profile, apiKey) };
                } else if (!edit.ClearApiKey && previous.TryGetValue(profile.Id, out var old) &&
                           old.ProtectedKey is not null) {
                    // Example: if only Endpoint changed, the new scope hash differs from the old
                    // one, so the old ciphertext could no longer be unprotected. The user must
                    // re-enter or clear the key.
                    if (!KeyScope(profile).AsSpan().SequenceEqual(KeyScope(old))) {
                        throw new InvalidOperationException(
                            "Enter the API key again when changing a provider endpoint, or clear the saved key.");
                    }
                    profile = profile with { ProtectedKey = old.ProtectedKey };
                }
                // Runs after key handling so the validator knows whether a stored key exists.
                ModelGateway.ValidateProfile(profile.Preset, profile.Protocol,
                    profile.Endpoint, profile.KeyEnvironment, profile.ModelsEndpoint,
                    profile.ProtectedKey is not null);
                return profile;
            }).ToArray());
            // Writes a uniquely named temp file, then moves it over the target, so a failed
            // serialize or write leaves the existing file untouched. The finally removes the temp
            // file if the move never happened.
            var temp = ProfilesPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, JsonSerializer.Serialize(profiles,
                    new JsonSerializerOptions(Json) { WriteIndented = true }));
                File.Move(temp, ProfilesPath, true);
                // Cached catalogs are discarded because edited profiles no longer match the old
                // keys.
                discovered.Clear();
            } finally {
                if (File.Exists(temp)) {
                    File.Delete(temp);
                }
            }
        }
    }
    /// <summary>
    /// The thread id must be non-blank and at most 128 characters. Catalog entries for profiles
    /// that no longer exist are dropped, then every profile is listed in parallel. A provider that
    /// fails appears in unavailable rather than throwing.
    /// </summary>
    internal async Task<object> Read(string thread) {
        if (string.IsNullOrWhiteSpace(thread) || thread.Length > 128) {
            throw new InvalidOperationException("Choose a conversation first.");
        }
        var profiles = CollaborationProfiles();
        foreach (var provider in discovered.Keys)
            if (!profiles.Contains(provider))
                discovered.TryRemove(provider, out _);
        var data = await Task.WhenAll(profiles.Select(p => Discover(p)));
        return new {
            profiles.Length,
            models = data.SelectMany(c => c.Models)
                .Select(c => new { c.Id, c.Model, c.Name, Provider = ProviderName(c.Provider) }).ToArray(),
            unavailable = data.Where(c => c.Error is not null)
                .Select(c => new { c.Provider, c.Error })
                .ToArray(),
            selected = Selection(thread)
        };
    }
    static string ProviderName(Profile profile) => profile == LocalAntigravity ? "Antigravity" : profile.Id;
    /// <summary>
    /// Lists one provider and, on success, refreshes its discovered entry. Choice ids are
    /// "profileId/modelId"; for example, profile "lab" listing model "m1" gives "lab/m1". Errors
    /// become a Discovery with no models, except when the caller's token is cancelled. Only
    /// InvalidOperationException messages pass through; anything else gets a generic message.
    /// </summary>
    async Task<Discovery> Discover(Profile profile, CancellationToken cancellation = default) {
        try {
            var listed = profile == LocalAntigravity ? await antigravity.List(cancellation) : await ModelGateway.List(
                profile.Preset, profile.Protocol, profile.Endpoint,
                profile.KeyEnvironment, profile.ModelsEndpoint, OpenKey(profile));
            discovered[profile] = (DateTimeOffset.UtcNow.AddMinutes(10), listed.Select(m => m.Id).ToHashSet(StringComparer.Ordinal));
            return new(ProviderName(profile),
                listed.Select(m => new Choice(profile.Id + "/" + m.Id, m.Id, m.Name, profile)).ToArray(), null);
        } catch (Exception error) when (!cancellation.IsCancellationRequested) {
            var message = error is InvalidOperationException ? error.Message : "Could not read the provider's latest catalog.";
            return new(ProviderName(profile), [], message);
        }
    }
    /// <summary>
    /// Parses an id without consulting any catalog. The length must be 3–177 characters (48 for the
    /// profile Id, the slash, and up to 128 for the model), with no control characters. The first
    /// slash must split a non-empty Id from a non-empty model: "lab/m1" splits into "lab" and "m1",
    /// while "/m1" and "lab/" give null. The model id also serves as the Name.
    /// </summary>
    static Choice? ResolveChoice(Profile[] profiles, string id) {
        if (id is not { Length: > 2 and <= 48 + 1 + 128 } ||
            id.Any(char.IsControl)) return null;
        var separator = id.IndexOf('/');
        if (separator <= 0 || separator == id.Length - 1) return null;
        var profile = profiles.FirstOrDefault(p => p.Id == id[..separator]);
        var model = id[(separator + 1)..];
        return profile is null ? null : new(id, model, model, profile);
    }
    /// <summary>
    /// Allows up to five distinct ids per thread. An empty array removes the thread's entry.
    /// </summary>
    internal void Save(string thread, string[] ids) {
        if (string.IsNullOrWhiteSpace(thread) || thread.Length > 128 || ids.Length > 5 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) {
            throw new InvalidOperationException("Select at most five collaborators for a conversation.");
        }
        lock (selectionLock) {
            var all = ReadSelections();
            var existing = all.GetValueOrDefault(thread) ?? [];
            var providers = CollaborationProfiles();
            foreach (var id in ids) {
                var choice = ResolveChoice(providers, id);
                // Ids already saved for this thread pass without a recheck. A new id needs an
                // unexpired catalog entry from Read that lists its model.
                if (choice is null || (!existing.Contains(id, StringComparer.Ordinal) &&
                        (!discovered.TryGetValue(choice.Provider, out var listed) ||
                         listed.Expires < DateTimeOffset.UtcNow ||
                         !listed.Ids.Contains(choice.Model)))) {
                    throw new InvalidOperationException("Refresh the model list before selecting that collaborator.");
                }
            }
            if (ids.Length == 0) {
                all.Remove(thread);
            } else {
                // At most 200 threads may hold selections, but an existing thread can always be
                // updated.
                if (all.Count >= 200 && !all.ContainsKey(thread)) {
                    throw new InvalidOperationException("Too many conversations have collaboration settings.");
                }
                all[thread] = ids;
            }
            // Uses the same temp-file-then-move write as SaveProfiles.
            var temp = SelectionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, JsonSerializer.Serialize(all, Json));
                File.Move(temp, SelectionPath, true);
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
    /// <summary>
    /// Removes the turn's state and cancels its token. A later Run with the same turn id would
    /// start with a fresh TurnWork, with zero rounds and no sessions.
    /// </summary>
    internal void EndTurn(string turn) {
        if (workByTurn.TryRemove(turn, out var work)) {
            work.Cancellation.Cancel();
        }
    }
    /// <summary>
    /// Cancels but keeps the entry, so later Run calls for this turn see the cancelled token and
    /// return cancelled.
    /// </summary>
    internal void CancelTurn(string turn) {
        if (workByTurn.TryGetValue(turn, out var work)) {
            work.Cancellation.Cancel();
        }
    }
    internal void CancelActive() {
        foreach (var work in workByTurn.Values) {
            work.Cancellation.Cancel();
        }
    }
    /// <summary>
    /// ask presents questions to the user and returns their answers. stillActive is rechecked after
    /// each await, so a turn that ended meanwhile yields status cancelled instead of results.
    /// </summary>
    internal async Task<object> Run(string thread, string turn, JsonElement arguments, Func<object, CancellationToken, Task<JsonElement>> ask, Func<bool> stillActive) {
        if (string.IsNullOrEmpty(turn) || !stillActive()) {
            throw new InvalidOperationException("No active turn.");
        }
        var selected = Selection(thread);
        var providers = CollaborationProfiles();
        // Selected ids whose profile no longer exists are dropped here without an error.
        var selectedModels = selected.Select(id => ResolveChoice(providers, id)).OfType<Choice>().ToArray();
        if (selectedModels.Length == 0) {
            throw new InvalidOperationException("Select collaboration models for this conversation first.");
        }
        // arguments must contain a jobs property; GetProperty throws if it is absent.
        var jobs = JsonSerializer.Deserialize<Job[]>(arguments.GetProperty("jobs"), Json) ?? [];
        if (jobs.Length is < 1 or > 5 || jobs.Any(j => j is null || j.Role is null || !Roles.ContainsKey(j.Role) || string.IsNullOrWhiteSpace(j.Brief) || j.Brief.Length > 6000)) {
            throw new InvalidOperationException("Supply one to five text work items of at most 6000 characters each.");
        }
        // The entry is created before the stillActive check, so a turn that ended in between has
        // its new entry removed again by EndTurn.
        var work = workByTurn.GetOrAdd(turn, _ => new TurnWork());
        if (!stillActive()) {
            EndTurn(turn);
            return new { status = "cancelled" };
        }
        var cancellation = work.Cancellation.Token;
        if (cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        // The round is counted before any provider call, so a round that later cancels or fails
        // still uses up one of the two allowed.
        if (Interlocked.Increment(ref work.Rounds) > 2) {
            throw new InvalidOperationException("This turn has already requested two collaboration rounds.");
        }
        Discovery[] listed;
        try {
            // Lists each distinct provider again so only models still in the live catalog are
            // offered. This also refreshes discovered.
            listed = await Task.WhenAll(selectedModels.Select(c => c.Provider).Distinct().Select(p => Discover(p, cancellation)));
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        if (!stillActive() || cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        var selectedSet = selected.ToHashSet(StringComparer.Ordinal);
        var choices = listed.SelectMany(c => c.Models).Where(model => selectedSet.Contains(model.Id)).ToArray();
        if (choices.Length == 0) {
            throw new InvalidOperationException("The selected collaborators are absent from the live provider catalogs.");
        }
        // Each collaborator becomes an option labelled by its id. A final option keeps the item
        // with the main model; its label matches no choice, so picking it leaves that job
        // unassigned.
        var options = choices.Select(choice => new {
            label = choice.Id,
            description = (choice.Provider == LocalAntigravity ? "Antigravity / " + choice.Name : choice.Provider.Preset ?? choice.Provider.Endpoint ?? "")
        }).Append(new { label = "由主模型处理", description = "不向第三方发送这项材料。" }).ToArray();
        var questions = jobs.Select((job, i) => new {
                id = $"work-{i}",
                header = Roles[job.Role],
                question = "请选择接收下列完整材料的模型，或交回主模型处理。\n\n" + job.Brief,
                options
        }).ToArray();
        JsonElement result;
        try {
            result = await ask(questions, cancellation);
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        if (!stillActive() || cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        // Expected shape: answers["work-i"].answers is an array of labels. A job is skipped if it
        // has no entry, if it has anything other than exactly one label, or if its label matches
        // no offered choice.
        var answers = result.GetProperty("answers");
        var assigned = new List<(Job Job, Choice Choice)>();
        for (var i = 0; i < jobs.Length; i++) {
            if (!answers.TryGetProperty($"work-{i}", out var one)) {
                continue;
            }
            var labels = one.GetProperty("answers");
            if (labels.GetArrayLength() != 1) {
                continue;
            }
            var choice = choices.SingleOrDefault(p => p.Id == labels[0].GetString());
            if (choice is not null) {
                assigned.Add((jobs[i], choice));
            }
        }
        if (assigned.Count == 0) {
            return new { status = "skipped" };
        }
        // All provider calls share a 75-second limit linked to the turn token, so cancelling the
        // turn also stops them.
        using var exchange = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        exchange.CancelAfter(TimeSpan.FromSeconds(75));
        var completed = await Task.WhenAll(assigned.Select(async assignment => {
            var profile = assignment.Choice.Provider;
            try {
                if (!stillActive()) {
                    return new Result(assignment.Job.Role, profile.Id, null, "Cancelled.");
                }
                // Continues this turn's conversation for the model and role. The gate makes two
                // jobs with the same model and role run one after another.
                if (profile == LocalAntigravity) {
                    var session = work.Sessions.GetOrAdd((assignment.Choice.Model, assignment.Job.Role), _ => new());
                    await session.Gate.WaitAsync(exchange.Token);
                    try {
                        var response = await antigravity.Ask(assignment.Choice.Model, assignment.Job.Brief, session.ConversationId, exchange.Token);
                        session.ConversationId = response.ConversationId;
                        return new Result(assignment.Job.Role, assignment.Choice.Id, new {
                            provider = "antigravity",
                            model = assignment.Choice.Model,
                            text = response.Text,
                            usage = new { response.InputTokens, response.OutputTokens }
                        }, null);
                    } finally {
                        session.Gate.Release();
                    }
                }
                // Other providers receive a fixed advisory system message, the brief as the user
                // message, and the value 2048.
                var request = new ModelGateway.Request(
                    profile.Preset, profile.Protocol, profile.Endpoint, profile.KeyEnvironment,
                    assignment.Choice.Model,
                    [
                        new("system", "Give advisory text only. Do not claim to run tools or edit files."),
                        new("user", assignment.Job.Brief)
                    ],
                    2048
                );
                var answer = await ModelGateway.Complete(request, OpenKey(profile), exchange.Token);
                return new Result(assignment.Job.Role, assignment.Choice.Id, answer, null);
            } catch (OperationCanceledException) when (exchange.IsCancellationRequested) {
                return new Result(assignment.Job.Role, assignment.Choice.Id, null, "Antigravity CLI 请求已取消或超时。");
            } catch (InvalidOperationException error) when (profile == LocalAntigravity) {
                return new Result(assignment.Job.Role, assignment.Choice.Id, null, error.Message);
            } catch (Exception) {
                return new Result(assignment.Job.Role, profile.Id, null, "Provider call failed.");
            }
        }));
        // A turn that ended or was cancelled during the calls discards the gathered results.
        if (!stillActive() || cancellation.IsCancellationRequested) {
            return new { status = "cancelled" };
        }
        return new { status = "complete", results = completed };
    }
}
