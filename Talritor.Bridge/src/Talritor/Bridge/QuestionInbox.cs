/*
 * Holds pending question requests keyed by the raw JSON text of the request id. Add checks their
 * shape and size limits, and each prompt can be answered or cancelled once. Prompts expire 30 * 60
 * clock units after Add, where the clock is the injected function if one was given and Crypto.Now
 * otherwise. Answer validates first and then uses TryRemove as the commit, so only one of two
 * racing answers succeeds.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Talritor.Bridge;

public sealed record QuestionPrompt(string RequestId, JsonElement Params, long ExpiresAt);

public sealed class QuestionInbox
{
    /// <summary>
    /// The cloned id element is kept so the reply can echo the id with its original JSON type.
    /// </summary>
    readonly ConcurrentDictionary<string, (JsonElement Id, QuestionPrompt Prompt)> pending = new();
    Func<long>? clock;
    public QuestionInbox(Func<long>? clock = null) { this.clock = clock; }
    long Now() => clock?.Invoke() ?? Crypto.Now;
    static long Len(JsonElement element) => element.ValueKind == JsonValueKind.String ? element.GetString()!.Length : -1;

    public QuestionPrompt Add(JsonElement request)
    {
        var id = request.GetProperty("id");
        // Raw text keeps types apart, so the string "1" and the number 1 become different keys.
        var key = id.GetRawText();
        var p = request.GetProperty("params");
        var questions = p.GetProperty("questions");
        // A request may hold 1 to 8 questions, and no more than 64 prompts may be pending at once.
        if (key.Length > 256 || questions.ValueKind != JsonValueKind.Array || questions.GetArrayLength() is < 1 or > 8 || pending.Count >= 64)
            throw new InvalidOperationException("问答请求无效或过多。");
        var ids = new HashSet<string>();
        foreach (var q in questions.EnumerateArray())
        {
            var questionId = q.GetProperty("id").GetString();
            var label = q.GetProperty("question").GetString();
            // Question ids must be unique within a request, because answers are matched to
            // questions by id.
            if (string.IsNullOrWhiteSpace(questionId) || questionId.Length > 128 || !ids.Add(questionId) || label is not { Length: > 0 and <= 8000 })
                throw new InvalidOperationException("问题内容无效。");
            // Options may be absent or null. Otherwise they must be an array of at most 16 items,
            // each with a label of 1 to 1000 characters and a string description of at most 4000
            // characters.
            if (q.TryGetProperty("options", out var options) && options.ValueKind != JsonValueKind.Null)
            {
                if (options.ValueKind != JsonValueKind.Array || options.GetArrayLength() > 16) throw new InvalidOperationException("问题选项无效。");
                foreach (var o in options.EnumerateArray())
                {
                    var optionLabel = o.TryGetProperty("label", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                    if (optionLabel is not { Length: > 0 and <= 1000 } || !o.TryGetProperty("description", out var description) || description.ValueKind != JsonValueKind.String || description.GetString()!.Length > 4000)
                        throw new InvalidOperationException("问题选项内容无效。");
                }
            }
        }
        // Cloning detaches params and id from the request document, so they stay valid after that
        // document is disposed.
        var prompt = new QuestionPrompt(key, p.Clone(), Now() + 30 * 60);
        // Adding the same id again overwrites the earlier prompt.
        pending[key] = (id.Clone(), prompt);
        return prompt;
    }
    /// <summary>
    /// Expired prompts are hidden from the list but stay in the dictionary, counting toward the 64
    /// limit, until Resolve removes them.
    /// </summary>
    public QuestionPrompt[] List() => pending.Values.Select(x => x.Prompt).Where(x => x.ExpiresAt > Now()).ToArray();
    /// <summary>
    /// Drops a prompt without answering it and returns false if it is already gone.
    /// </summary>
    public bool Resolve(string id) => pending.TryRemove(id, out _);
    public (JsonElement Id, JsonElement Answers, QuestionPrompt Prompt) Answer(string id, JsonElement answers, bool cancel = false)
    {
        if (!pending.TryGetValue(id, out var item) || item.Prompt.ExpiresAt <= Now()) throw new InvalidOperationException("此问题已回答或已过期。");
        var questionIds = item.Prompt.Params.GetProperty("questions").EnumerateArray().Select(x => x.GetProperty("id").GetString()!).ToHashSet();
        if (answers.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("回答格式无效。");
        // Each key must name a known question and carry an answers array of 1 to 16 strings, each
        // 1 to 8000 characters long.
        foreach (var key in answers.EnumerateObject())
        {
            if (!questionIds.Contains(key.Name) || key.Value.TryGetProperty("answers", out var values) is false || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() is < 1 or > 16 || values.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String || Len(x) is < 1 or > 8000))
                throw new InvalidOperationException("回答内容无效。");
        }
        // A normal answer must cover every question, while a cancel must carry an empty object.
        if (!cancel && questionIds.Any(x => !answers.TryGetProperty(x, out _))) throw new InvalidOperationException("请逐项回答，或选择跳过。");
        if (cancel && answers.EnumerateObject().Any()) throw new InvalidOperationException("跳过请求不能附带回答。");
        if (!pending.TryRemove(id, out item)) throw new InvalidOperationException("此问题已在另一端回答。");
        // The answers are returned wrapped as an object with a single answers property.
        return (item.Id, JsonSerializer.SerializeToElement(new { answers }), item.Prompt);
    }
}
