/*
 * Runs chat turns against local models in the background, either with one model answering or with
 * a second model reviewing a draft that the first then revises. Send validates input, registers or
 * reuses a chat under one lock and starts Run on the thread pool; callers then poll Read or call
 * Cancel with the same chat and request ids. All Chat state is read and written under gate, and
 * Run publishes each stage by replacing the chat's snapshot. Clear cancels every running turn and
 * drops all chats.
 */
namespace Talritor.Bridge.Agent;

using static ModelGateway;

/// <summary>Private dual-model chats. One model drafts and the other reviews.</summary>
internal sealed class AntigravityChat(
    Func<CancellationToken, Task<ListedModel[]>> list,
    Func<string, string, string, CancellationToken, Task<AntigravityCli.Reply>> exchange
)
{
    // Draft and Review are causally dependent. Only the final answer is shown to the user.
    internal sealed record Snapshot(
        Guid ChatId,
        Guid RequestId,
        string Status,
        string Stage,
        string? Draft = null,
        string? Review = null,
        string? Answer = null,
        string? Error = null
    );
    /// <summary>
    /// Holds one conversation's fixed model pair, the latest snapshot, the session ids used to
    /// continue each model's conversation, and the token source of the turn in flight, which is
    /// null when idle.
    /// </summary>
    private sealed class Chat(string model, string? reviewer, Snapshot snapshot)
    {
        public string Model { get; } = model;
        public string? Reviewer { get; } = reviewer;
        // All fields are protected by the coordinator lock.
        public Snapshot Snapshot = snapshot;
        /// <summary>
        /// Session ids start null; a finished turn stores the ids returned by the exchange
        /// delegate, and a failed turn clears those of the models it called.
        /// </summary>
        public string? ModelSession, ReviewSession;
        public CancellationTokenSource? Running;
        public DateTimeOffset Updated = DateTimeOffset.UtcNow;
    }
    private const string TextOnly = "Reply with text only. Do not call tools, access files, run commands, or delegate. ";
    private readonly object gate = new();
    private readonly Dictionary<Guid, Chat> chats = [];
    internal Task<ListedModel[]> Models() => list(CancellationToken.None);
    internal Snapshot Send(Guid chatId, Guid requestId, string model, string? reviewer, string text)
    {
        // Rejects text outside 1 to 8000 characters or made only of whitespace, model names
        // outside 1 to 128 characters, and a reviewer equal to the model.
        if (text.Length is < 1 or > 8_000 || string.IsNullOrWhiteSpace(text)
            || model.Length is < 1 or > 128 || reviewer is { Length: > 128 } || reviewer == model)
        { throw new InvalidOperationException("请选择不同的模型，并输入不超过 8000 字的消息。"); }
        lock (gate)
        {
            // Only idle chats untouched for six hours are evicted, and this runs before the
            // 128-chat cap is checked, so stale chats free their slots first.
            var removeBefore = DateTimeOffset.UtcNow.AddHours(-6);
            foreach (var item in chats.Where(item => item.Value.Running is null && item.Value.Updated < removeBefore).ToArray())
            { chats.Remove(item.Key); }
            var next = new Snapshot(chatId, requestId, "running", "starting");
            if (!chats.TryGetValue(chatId, out var chat))
            {
                if (chats.Count >= 128)
                { throw new InvalidOperationException("本次解锁中的 Antigravity 会话过多。"); }
                chats.Add(chatId, chat = new Chat(model, reviewer, next));
            }
            else
            {
                // A chat's model pair is fixed because its stored sessions belong to those models.
                if (chat.Model != model || chat.Reviewer != reviewer) { throw new InvalidOperationException("切换模型后请开启新对话。"); }
                // Repeating a request id returns its current snapshot instead of starting a second
                // run; this is checked before the running check, so a retry during a run does not
                // throw.
                if (chat.Snapshot.RequestId == requestId) { return chat.Snapshot with { Draft = null, Review = null }; }
                if (chat.Running is not null) { throw new InvalidOperationException("本轮仍在运行。"); }
            }
            var stop = new CancellationTokenSource();
            chat.Running = stop;
            chat.Snapshot = next;
            chat.Updated = DateTimeOffset.UtcNow;
            // Run is not awaited; its outcome reaches callers only through the chat's snapshot.
            _ = Task.Run(() => Run(chat, text, stop));
            return next;
        }
    }
    /// <summary>
    /// Returns null unless the request id is the chat's latest, and hides Draft and Review so only
    /// the final answer leaves this class.
    /// </summary>
    internal Snapshot? Read(Guid chatId, Guid requestId)
    { lock (gate) { return chats.TryGetValue(chatId, out var chat) && chat.Snapshot.RequestId == requestId ? chat.Snapshot with { Draft = null, Review = null } : null; } }
    /// <summary>
    /// Only a chat's latest request can be cancelled; once a turn ends, Running is null and this
    /// does nothing.
    /// </summary>
    internal void Cancel(Guid chatId, Guid requestId)
    {
        lock (gate)
        { if (chats.TryGetValue(chatId, out var chat) && chat.Snapshot.RequestId == requestId) { chat.Running?.Cancel(); } }
    }
    internal void Clear()
    { lock (gate) { foreach (var chat in chats.Values) { chat.Running?.Cancel(); } chats.Clear(); } }
    private async Task Run(Chat chat, string text, CancellationTokenSource stop)
    {
        var token = stop.Token;
        var current = chat.Snapshot;
        var modelStarted = false;
        var reviewerStarted = false;
        try
        {
            var live = (await list(token)).Select(model => model.Id).ToHashSet(StringComparer.Ordinal);
            if (!live.Contains(chat.Model) || chat.Reviewer is not null && !live.Contains(chat.Reviewer))
            { throw new InvalidOperationException("所选模型未出现在本机 Antigravity 的实时模型列表中。"); }
            replace(current with { Stage = "answering" });
            var draftPrompt = chat.Reviewer is null
                ? TextOnly + "Answer the message below, using this conversation's context.\n\n" + text
                : TextOnly + "Draft an answer to the user's message for a second model to review.\n\n" + text;
            // Cancellation is checked before marking the model started, so a turn cancelled before
            // its first call keeps the chat's existing session.
            token.ThrowIfCancellationRequested();
            modelStarted = true;
            var answer = await exchange(chat.Model, draftPrompt, chat.ModelSession, token);
            var reviewSession = chat.ReviewSession;
            if (chat.Reviewer is not null)
            {
                replace(current with { Stage = "reviewing", Draft = answer.Text });
                token.ThrowIfCancellationRequested();
                reviewerStarted = true;
                var review = await exchange(chat.Reviewer, TextOnly + "Review the draft for the user's request. Report corrections for the author.\n\nUser message:\n" + text + "\n\nDraft:\n" + answer.Text, reviewSession, token);
                reviewSession = review.ConversationId;
                replace(current with { Stage = "revising", Review = review.Text });
                // The revision continues the draft's conversation id rather than the stored chat
                // session, so the model answers in the conversation holding its own draft.
                answer = await exchange(chat.Model, TextOnly + "Read the other model's review as feedback, and give the user a final answer.\n\n" + review.Text, answer.ConversationId, token);
            }
            lock (gate)
            {
                // Checking inside the lock means a cancel that arrives after the last exchange
                // still ends the turn as cancelled, and the new session ids are not stored.
                token.ThrowIfCancellationRequested();
                chat.ModelSession = answer.ConversationId;
                chat.ReviewSession = reviewSession;
                chat.Snapshot = current with { Status = "complete", Stage = "done", Answer = answer.Text };
                chat.Running = null;
                chat.Updated = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception error)
        {
            lock (gate)
            {
                // Sessions of models that were called are cleared, so the next turn starts those
                // models with a null session.
                if (modelStarted) { chat.ModelSession = null; }
                if (reviewerStarted) { chat.ReviewSession = null; }
                // Cancelled turns carry no error; InvalidOperationException messages are shown as
                // they are, and any other failure gets a generic message.
                chat.Snapshot = current with
                {
                    Status = token.IsCancellationRequested ? "cancelled" : "failed",
                    Stage = "done",
                    Draft = null,
                    Review = null,
                    Error = token.IsCancellationRequested ? null : error is InvalidOperationException ? error.Message : "Antigravity 调用失败，请检查本机 CLI 的登录状态和网络后重试。",
                };
                chat.Running = null;
                chat.Updated = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            // Running was already set to null under gate, so Cancel never reaches this disposed
            // source through the chat.
            stop.Dispose();
        }
        // Sets both chat.Snapshot and the local current under gate, so each later stage builds on
        // the previous one; for example, the revising snapshot still carries the Draft set while
        // reviewing.
        void replace(Snapshot snapshot)
        { lock (gate) { chat.Snapshot = current = snapshot; } }
    }
}
